/*
 * Gathers what is needed to set up a user and its environment, plus an event pack file to import.
 * Both classes fill in defaults, so most members start non-null.
 */
using System;
using System.Xml.Serialization;

namespace MitaVel
{
    public class UserSetup
    {
        /// <summary>
        /// Every object property gets a new default instance and CompanyName gets an empty string;
        /// only ConnectionString stays null.
        /// </summary>
        public UserSetup()
        {
            Role = new KSRole();
            ApplicationFolder = new KSFolder();
            ComputerSubscriberFolder = new SubscriberBase();
            UserSubscriberFolder = new SubscriberBase();
            WebCast = new KSWebcastDetails();
            Connection = new ClientConnection();
            User = new KSUser();
            EventPak = new EventPakSetup();
            CompanyName = String.Empty;
        }

        /// <summary>
        /// A raw string kept beside the Connection object; nothing here keeps the two in sync.
        /// </summary>
        public string ConnectionString { get; set; }

        public string CompanyName { get; set; }

        public KSUser User { get; set; }

        public ClientConnection Connection { get; set; }

        public KSWebcastDetails WebCast { get; set; }

        public SubscriberBase UserSubscriberFolder { get; set; }

        public SubscriberBase ComputerSubscriberFolder { get; set; }

        public KSFolder ApplicationFolder { get; set; }

        public KSRole Role { get; set; }

        public EventPakSetup EventPak { get; set; }
    }

    public class EventPakSetup
    {
        /// <summary>
        /// Both strings start empty, but Info is left null.
        /// </summary>
        public EventPakSetup()
        {
            EpakFile = String.Empty;
            ApplicationPrefix = String.Empty;
        }

        public string EpakFile { get; set; }

        public string ApplicationPrefix { get; set; }

        public string Info { get; set; }
    }
}
