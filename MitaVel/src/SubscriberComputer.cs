namespace MitaVel {
    using Newtonsoft.Json;
    using System;

    public class SubscriberComputer : SubscriberBase {
        private string _copy_days = string.Empty;

        private Int32 _sectionId = -1;

        private bool _copy;
        private bool _email;
        private bool _fax;
        private bool _webcast;
        private bool _im;

        private string _subscriber = string.Empty;

        private SubscriptionSchedule _primaryCopy;

        private SubscriptionSchedule _secondaryCopy;

        [JsonProperty("computerName")]
        public string ComputerName { get; set; } = string.Empty;

        [JsonProperty("copy1")]
        public string Copy1 { get; set; } = string.Empty;

        public SubscriberComputer() {
            this._primaryCopy = new SubscriptionSchedule();
            this._secondaryCopy = new SubscriptionSchedule();
        }

        public Int32 EPAK_ID { get; set; }
        public int Ukey { get; set; }
        public String Copy1_Type { get; set; }
        public String Copy2_Type { get; set; }
        [JsonProperty("lookup")]
        public string LookUp { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
        [JsonProperty("ipAddress")]
        public string IPAddress { get; set; }
        [JsonProperty("copy2")]
        public string Copy2 { get; set; }

        [JsonProperty("copy_days")]
        public string Copy_Days {
            get {
                // The getter rebuilds the string from PrimaryCopy and SecondaryCopy every time, so
                // a value that was set is not returned as it was given; only what the schedules
                // can express survives.
                _copy_days = constructSubscriptionScheduleString(this._primaryCopy, this._secondaryCopy);
                return (_copy_days);
            }
            set {
                this._copy_days = value;
                // Setting the string overwrites the days and, when slots are marked, the times of
                // the current schedule objects. If PrimaryCopy or SecondaryCopy were replaced with
                // null, this throws.
                parseSubscriptionSchedule(this._copy_days, this._primaryCopy, this._secondaryCopy);
            }
        }

        /// <summary>
        /// Section ID for editing subscriber of type computer into database
        /// </summary>
        [JsonProperty("sectionId")]
        public Int32 SectionId {
            get => _sectionId;
            set => _sectionId = value;
        }

        /// <summary>
        /// Subscription using the 'copy' method
        /// </summary>
        [JsonProperty("copy")]
        public bool Copy {
            get => _copy;
            set => _copy = value;
        }

        /// <summary>
        /// Subscription using the 'email' method
        /// </summary>
        [JsonProperty("email")]
        public bool Email {
            get => _email;
            set => _email = value;
        }

        /// <summary>
        /// Subscription using the 'fax' method
        /// </summary>
        [JsonProperty("fax")]
        public bool Fax {
            get => _fax;
            set => _fax = value;
        }

        /// <summary>
        /// Subscription using the 'webcast' method
        /// </summary>
        [JsonProperty("webcast")]
        public bool Webcast {
            get => _webcast;
            set => _webcast = value;
        }

        /// <summary>
        /// Subscriber source is either a computer or a group of computers.
        /// </summary>
        [JsonProperty("isGroup")]
        public bool IsGroup {
            get {
                if (SubscriberType == SubscriberTypes.COMPUTER) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A string representing computer names, descriptions and file names
        /// connected to this current subscriber.
        /// </summary>
        [JsonProperty("subscriber")]
        public string Subscriber {
            // A group shows only its description; a computer shows its name, its quoted
            // description and Copy1.
            get {
                try {
                    if (IsGroup) {
                        _subscriber = this.Description;
                    } else {
                        _subscriber = this.ComputerName + " '" + this.Description + "' " + this.Copy1;
                    }
                } catch (Exception ex) {
                    throw ex;
                }
                return (_subscriber);
            }
        }

        /// <summary>
        /// Subscription using the instant messaging method.
        /// </summary>
        [JsonProperty("im")]
        public bool IM {
            get => _im;
            set => _im = value;
        }

        /// <summary>
        /// Subscription using short message service (Text Message) method
        /// </summary>
        [JsonProperty("sms")]
        public bool SMS { get; set; }

        /// <summary>
        /// Primary Copy time and day constraints for original subscription copy files. 
        /// </summary>
        [JsonProperty("primaryCopy")]
        public SubscriptionSchedule PrimaryCopy {
            get { return (_primaryCopy); }
            set { this._primaryCopy = value; }
        }

        /// <summary>
        /// Secondary Copy time and day constraints for duplicate subscription copy files.
        /// </summary>
        [JsonProperty("secondaryCopy")]
        public SubscriptionSchedule SecondaryCopy {
            get { return (_secondaryCopy); }
            set { this._secondaryCopy = value; }
        }

        /// <summary>
        /// Overwrite Option for Computer Subscribers
        /// </summary>
        [JsonProperty("overwrite")]
        public Int32 Overwrite { get; set; }
    }

}
