using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MitaVel
{
    /// <summary>
    /// Licence data exchanged as JSON: type, owner, limits, expiry and allowed entitlements.
    /// </summary>
    public class KSLicense : KSEntity
    {
        /// <summary>
        /// Where the licence is held. The numbers are serialized, so keep existing values.
        /// </summary>
        public enum LicenseLevels
        {
            MASTER = 1,
            APPLICATION = 2,
            Trial = 3,
            // Names the readers and validators use: the master (KS-wide) and application levels.
            MasterServer = MASTER,
            KS = MASTER,
            Application = APPLICATION
        }

        private string _licenseType;
        private string _owner;
        private string _appVersion;
        private string _server;
        private DateTime _expirationDate;
        private int _numConnections;
        private int _maxUsers;
        private string _code;
        private LicenseLevels _licenseLevel;

        /// <summary>
        /// Specified date and time format used by the expiration date property
        /// </summary>
        public const string DATE_TIME_FORMAT = "MM/dd/yyyy";

        /// <summary>
        /// Name of allowed licensetype (ie Get It!, All Clear, Monitor, etc)
        /// </summary>
        [JsonProperty ("licenseType")]
        public string LicenseType
        {
            get
            {
                return _licenseType;

            }
            set
            {
                _licenseType = value;
            }
        }


        /// <summary>
        /// Not initialized; it stays null until set or deserialized.
        /// </summary>
        [JsonProperty("allowedEntitlements")]
        public List<KSEntitlement> AllowedEntitlements { get; set; }

        /// <summary>
        /// Owner or owners of the license
        /// </summary>
        [JsonProperty("licOwner")]
        public string Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }
        
        /// <summary>
        /// Version of the application
        /// </summary>
        [JsonProperty("ksVersion")]
        public string AppVersion
        {
            get
            {
                return _appVersion;
            }
            set
            {
                _appVersion = value;
            }
        }

        /// <summary>
        /// Name of the server
        /// </summary>
        [JsonProperty("server")]
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }

        /// <summary>
        /// License repository type (Masterr or application)
        /// </summary>
        [JsonProperty("licLevel")]
        public LicenseLevels LicenseLevel
        {
            get
            {
                return _licenseLevel;
            }
            set
            {
                _licenseLevel = value;
            }
        }

        /// <summary>
        /// Expiration date of the version
        /// </summary>
        [JsonProperty("expirationDate")]
        public DateTime ExpirationDate
        {
            get
            {
                return _expirationDate;
            }
            set
            {
                _expirationDate = value;
            }
        }

        /// <summary>
        /// Expiration date of the version in MM/dd/yyyy text string format
        /// </summary>
        [JsonProperty("displayedExpirationDate")]
        public string DisplayedExpirationDate
        {
            get
            {
                return _expirationDate.ToString(DATE_TIME_FORMAT);
            }
        }

        /// <summary>
        /// Maximum number of MS SQL Connections allowed
        /// </summary>
        [JsonProperty("numConnections")]
        public int NumConnections
        {
            get
            {
                return _numConnections;
            }
            set
            {
                _numConnections = value;
            }
        }

        /// <summary>
        /// True if reporting capabilities are allowed, false if not
        /// </summary>
        public bool IsReportAllowed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True if event actions are allowed, false if not
        /// </summary>
        public bool IsActionAllowed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True if webcasting is allowed, false if not
        /// </summary>
        public bool IsWebAllowed
        {
            get
            {
                return true;
            }

        }

        /// <summary>
        /// Maximum number of users
        /// </summary>
        [JsonProperty("maxUser")]
        public int MaxUsers
        {
            get
            {
                return _maxUsers;
            }
            set
            {
                _maxUsers = value;
            }
        }

        /// <summary>
        /// Licence code, carried as given; nothing in this class checks it.
        /// </summary>
        [JsonProperty("code")]
        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }


        /// <summary>
        /// Backing field for ApplicationID, declared here next to its property.
        /// </summary>
        private int _appId;

        [JsonProperty("applicationId")]
        public int ApplicationID
        {
            get
            {
                return _appId;
            }
            set
            {
                _appId = value;
            }
        }
    }

}
