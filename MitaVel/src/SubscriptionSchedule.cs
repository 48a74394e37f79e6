/*
 * Stores one copy window as seven day flags plus a from and to time, serialized with short JSON
 * names such as "mon" and "fromTime". SubscriberBase converts a primary and a secondary instance
 * to and from the 336-character schedule string.
 */
namespace MitaVel {
    using Newtonsoft.Json;

    /// <summary>
    /// Represents the days and times which define a valid subscription window.  This
    /// replaces the old approach of 2 char strings which encoded the whole day and time settings
    /// for a given copy type ('main' and 'backup').
    /// </summary>
    public class SubscriptionSchedule {
        /// <summary>
        /// Expected as "hh:mm AM" or "hh:mm PM"; the empty default is read as midnight, which
        /// starts the window at the first half hour.
        /// </summary>
        private string _fromTime = string.Empty;

        /// <summary>
        /// The empty default, like "12:00 AM", makes the window run through the last half hour of
        /// the day; other values end at their own half hour, with minute 59 choosing the later
        /// half.
        /// </summary>
        private string _toTime = string.Empty;

        private bool _monday;

        private bool _tuesday;

        private bool _wednesday;

        private bool _thursday;

        private bool _friday;

        private bool _saturday;

        private bool _sunday;

        public SubscriptionSchedule() { }

        [JsonProperty("mon")]
        public bool Monday {
            get { return (_monday); }
            set { _monday = value; }
        }

        [JsonProperty("tue")]
        public bool Tuesday {
            get { return (_tuesday); }
            set { _tuesday = value; }
        }

        [JsonProperty("wed")]
        public bool Wednesday {
            get { return (_wednesday); }
            set { _wednesday = value; }
        }

        [JsonProperty("thu")]
        public bool Thursday {
            get { return (_thursday); }
            set { _thursday = value; }
        }

        [JsonProperty("fri")]
        public bool Friday {
            get { return (_friday); }
            set { _friday = value; }
        }

        [JsonProperty("sat")]
        public bool Saturday {
            get { return (_saturday); }
            set { _saturday = value; }
        }

        [JsonProperty("sun")]
        public bool Sunday {
            get { return (_sunday); }
            set { _sunday = value; }
        }

        [JsonProperty("fromTime")]
        public string FromTime {
            get => _fromTime;
            set => _fromTime = value;
        }

        [JsonProperty("toTime")]
        public string ToTime {
            get => _toTime;
            set => _toTime = value;
        }
    }
}
