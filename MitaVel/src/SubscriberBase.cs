/*
 * Models a subscriber tree node, either a single computer or a group or folder, and converts
 * between the legacy 336-character schedule string and a pair of SubscriptionSchedule objects.
 * parseSubscriptionSchedule reads the string in 7-character chunks, one per half-hour slot holding
 * Sunday through Saturday, and collapses it into day flags plus a single from/to time per copy.
 * constructSubscriptionScheduleString goes the other way, using ExtractTimeFromString to turn
 * "hh:mm AM/PM" text into half-hour slot indexes. Children hold nested subscribers, appended
 * through addChild.
 */
namespace MitaVel {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    public class SubscriberBase : KSEntity {

        /// <summary>
        /// Initialized empty so addChild and serialization of Children normally see a list; the
        /// Children setter can still replace it with null.
        /// </summary>
        private List<SubscriberBase> _children = new List<SubscriberBase>();

        private int _endNode;

        private int _detailId;

        private int _level;

        [JsonProperty("section")]
        public int Section { get; set; }

        [JsonProperty("iCode")]
        public String iCode { get; set; }

        [JsonProperty("connectionId")]
        public int ConnectionId { get; set; }

        [JsonProperty("subscriberType")]
        public SubscriberTypes SubscriberType { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("outlineOwnerId")]
        public int OutLineOwnerId { get; set; }

        public string FTP_Username1 { get; set; }

        public string FTP_Password1 { get; set; }

        public string FTP_Username2 { get; set; }

        public string FTP_Password2 { get; set; }




        /// <summary>
        /// Only COMPUTER and the enum's default value count as non-group; every other
        /// SubscriberTypes value is treated as a group.
        /// </summary>
        public Boolean IsGroup() {
            switch (SubscriberType) {
                case default(SubscriberTypes):
                case SubscriberTypes.COMPUTER:
                    return false;
                default:
                    return true;
            }         

        }
        /// <summary>
        /// Recreates the list if Children was set to null, so adding never dereferences null;
        /// duplicates are not checked.
        /// </summary>
        public void addChild(SubscriberBase su) {
            if (_children == null)
                _children = new List<SubscriberBase>();
            _children.Add(su);
        }

        /// <summary>
        /// Returns the member name for the six known subscriber types and an empty string for any
        /// other value, including undefined numeric values.
        /// </summary>
        [JsonProperty("subscriberTypeString")]
        public string SubscriberTypeString {
            get {
                switch (SubscriberType) {
                    case SubscriberTypes.COMPUTER:
                        return "COMPUTER";
                    case SubscriberTypes.COMPUTERFOLDER:
                        return "COMPUTERFOLDER";
                    case SubscriberTypes.COMPUTERGROUP:
                        return "COMPUTERGROUP";
                    case SubscriberTypes.USER:
                        return "USER";
                    case SubscriberTypes.USERFOLDER:
                        return "USERFOLDER";
                    case SubscriberTypes.USERGROUP:
                        return "USERGROUP";
                    default:
                        return "";
                }
            }
        }

        [JsonProperty("description")]
        public String Description { get; set; } = String.Empty;

        public bool IsRootItem { get; set; }

        /// <summary>
        /// Serialized as "items"; the getter returns the live list, so changes made through it
        /// alter this node's children directly.
        /// </summary>
        [JsonProperty("items")]
        public List<SubscriberBase> Children {
            get { return (_children); }
            set { _children = value; }
        }

        public int EndNode {
            get { return (_endNode); }
            set {
                _endNode = value;
            }
        }

        public int DetailId {
            get {
                return (_detailId);
            }
            set {
                _detailId = value;
            }
        }

        public int Level {
            get {
                return (_level);
            }
            set {
                _level = value;
            }
        }

        /// <summary>
        /// Parses the old style subscription schedule string which was stored as individual data members
        /// and instead fills in the primary and secondary copy schedule classes with the individual settings
        /// parsed from the schedule string.
        /// </summary>
        /// <param name="subscription">String containing individual day and time setting</param>
        /// <param name="primarySchedule">Primary Copy time and day settings</param>
        /// <param name="secondarySchedule">Secondary Copy time and day settings</param>
        public static void parseSubscriptionSchedule(string subscription, SubscriptionSchedule primarySchedule, SubscriptionSchedule secondarySchedule) {
            // A null or empty input returns at once and leaves both schedules untouched; for other
            // input the day flags are always overwritten, but FromTime and ToTime are only set
            // when a matching slot is found.
            try {
                if (string.IsNullOrEmpty(subscription)) {
                    return;
                }

                // Padding to 336 keeps every Substring(i, 7) in range for short input; characters
                // past position 336 are never read.
                subscription = subscription.PadRight(336);

                bool[] primaryDays = new bool[7];               // sun, mon, tue, wed, thu, fri, sat
                // 48 and -1 lie outside the 0..47 slot range, so the first real slot found
                // replaces them as minimum and maximum.
                int primaryStartHalfHourSlot = 48;              // first half hour slot that contains a '1' or '*'
                int primaryEndHalfHourSlot = -1;                // last half hour slot that contains a '1' or '*'


                int secondaryStartHalfHourSlot = 48;            // first half hour slot that contains a '2' or '*'
                int secondaryEndHalfHourSlot = -1;              // last half hour slot that contains a '2' or '*'
                bool[] secondaryDays = new bool[7];             // sun, mon, tue, wed, thu, fri, sat



                char[] primaryChars = new char[] { '1', '*' };
                char[] secondaryChars = new char[] { '2', '*' };

                int subscriptIntervalIndex = 0;
                int i = 0;

                // Chunk k, characters 7k to 7k+6, is half-hour slot k, and position j inside it is
                // day j with Sunday first. For example, character 20 is slot 2 (01:00 to 01:29) on
                // Saturday.
                while (i < 336) {
                    string subschedule = subscription.Substring(i, 7);

                    for (int j = 0; j < 7; j++) {
                        // A day is on if any of its slots carries the copy's mark, so days and
                        // times are gathered independently: marks only on Monday mornings and
                        // Friday evenings come back as Monday and Friday over one span from
                        // morning to evening.
                        primaryDays[j] = primaryDays[j] || subschedule[j] == '1' || subschedule[j] == '*';
                        secondaryDays[j] = secondaryDays[j] || subschedule[j] == '2' || subschedule[j] == '*';
                    }

                    // Start and end are the earliest and latest slots with a primary mark on any
                    // day; gaps between them are not kept.
                    if (subschedule.IndexOfAny(primaryChars) >= 0) {    //if value contains '1' or '*' in the main copy column
                        if (subscriptIntervalIndex < primaryStartHalfHourSlot) {
                            primaryStartHalfHourSlot = subscriptIntervalIndex;
                        }
                        if (primaryEndHalfHourSlot < subscriptIntervalIndex) {
                            primaryEndHalfHourSlot = subscriptIntervalIndex;
                        }
                    }

                    if (subschedule.IndexOfAny(secondaryChars) >= 0) {  //if value contains '2' or '*' in the backup copy column
                        if (subscriptIntervalIndex < secondaryStartHalfHourSlot) {
                            secondaryStartHalfHourSlot = subscriptIntervalIndex;
                        }
                        if (secondaryEndHalfHourSlot < subscriptIntervalIndex) {
                            secondaryEndHalfHourSlot = subscriptIntervalIndex;
                        }
                    }

                    i = i + 7;
                    subscriptIntervalIndex++;
                }

                //Fill in Primary Copy Day Settings and start and end time
                primarySchedule.Sunday = primaryDays[0];
                primarySchedule.Monday = primaryDays[1];
                primarySchedule.Tuesday = primaryDays[2];
                primarySchedule.Wednesday = primaryDays[3];
                primarySchedule.Thursday = primaryDays[4];
                primarySchedule.Friday = primaryDays[5];
                primarySchedule.Saturday = primaryDays[6];

                // calculate the primary copy start and end time from selected time intervals
                int hour = 0; int minutes = 0;
                int endHour = 0; int endMinutes = 0;

                // Skipped when no slot held '1' or '*', leaving the previous FromTime and ToTime
                // in place.
                if (primaryStartHalfHourSlot < 48) {
                    if (primaryEndHalfHourSlot < 0) {
                        primaryEndHalfHourSlot = 0;
                    }
                    // Slot to 12-hour clock: slot 19 gives hour 9 and minutes 30, so "09:30 AM";
                    // slot 24 gives "12:00 PM" and slot 0 gives "12:00 AM".
                    hour = primaryStartHalfHourSlot / 2;
                    minutes = (primaryStartHalfHourSlot % 2) * 30;

                    if (hour == 12) {
                        primarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " PM";
                    } else if (hour > 12) {
                        hour = hour - 12;
                        primarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " PM";
                    } else {
                        if (hour == 0) {
                            hour = 12;
                        }
                        primarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " AM";
                    }

                    endHour = primaryEndHalfHourSlot / 2;
                    // The end time is the last minute of the slot: slot 33 gives endHour 16 and
                    // endMinutes 59, printed as "04:59 PM", while slot 0 gives "12:29 AM".
                    endMinutes = primaryEndHalfHourSlot % 2 == 0 ? 29 : 59;

                    if (endHour == 12) {
                        primarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " PM";
                    } else if (endHour == 24 || endHour == 0) {
                        endHour = 12;
                        primarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " AM";
                    } else if (endHour > 12) {
                        endHour = endHour - 12;
                        primarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " PM";
                    } else {
                        primarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " AM";
                    }
                }

                //Fill in Secondary Copy Day Settings and start and end time
                secondarySchedule.Sunday = secondaryDays[0];
                secondarySchedule.Monday = secondaryDays[1];
                secondarySchedule.Tuesday = secondaryDays[2];
                secondarySchedule.Wednesday = secondaryDays[3];
                secondarySchedule.Thursday = secondaryDays[4];
                secondarySchedule.Friday = secondaryDays[5];
                secondarySchedule.Saturday = secondaryDays[6];

                // Same conversion as the primary block, driven by '2' and '*' marks instead.
                if (secondaryStartHalfHourSlot < 48) {
                    if (secondaryEndHalfHourSlot < 0) {
                        secondaryEndHalfHourSlot = 0;
                    }
                    hour = secondaryStartHalfHourSlot / 2;
                    minutes = (secondaryStartHalfHourSlot % 2) * 30;

                    if (hour == 12) {
                        secondarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " PM";
                    } else if (hour > 12) {
                        hour = hour - 12;
                        secondarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " PM";
                    } else {
                        if (hour == 0) {
                            hour = 12;
                        }
                        secondarySchedule.FromTime = hour.ToString("00") + ":" + minutes.ToString("00") + " AM";
                    }

                    endHour = secondaryEndHalfHourSlot / 2;
                    endMinutes = secondaryEndHalfHourSlot % 2 == 0 ? 29 : 59;

                    if (endHour == 12) {
                        secondarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " PM";
                    } else if (endHour == 24 || endHour == 0) {
                        endHour = 12;
                        secondarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " AM";
                    } else if (endHour > 12) {
                        endHour = endHour - 12;
                        secondarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " PM";
                    } else {
                        secondarySchedule.ToTime = endHour.ToString("00") + ":" + endMinutes.ToString("00") + " AM";
                    }
                }
            } catch (Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Constructs an old style subscription schedule string where day and time information are represented
        /// as a 336 length string (7 days * 48 half hours) and where:
        /// 
        /// the character '1' represents the primary/main copy and '2' represents the backup/secondary copy,
        /// '*' represents both, and ' ' represents neither
        /// </summary>
        /// <param name="primary">Primary Copy Day and time settings</param>
        /// <param name="secondary">Secondary Copy day and time settings</param>
        /// <returns>336 length string containing primary and secondary day and time subscription definition</returns>
        public string constructSubscriptionScheduleString(SubscriptionSchedule primary, SubscriptionSchedule secondary) {
            // Returns an empty string when any computed slot index is negative; otherwise 336
            // characters in the same slot-major, Sunday-first order that parseSubscriptionSchedule
            // reads.
            String schedule = String.Empty;

            try {
                bool[] primaryDays = new bool[7];
                bool[] secondaryDays = new bool[7];

                // Day flags go into arrays indexed with Sunday as 0 so the inner loop can test
                // them by dayIndex.
                primaryDays[0] = primary.Sunday;
                secondaryDays[0] = secondary.Sunday;
                primaryDays[1] = primary.Monday;
                secondaryDays[1] = secondary.Monday;
                primaryDays[2] = primary.Tuesday;
                secondaryDays[2] = secondary.Tuesday;
                primaryDays[3] = primary.Wednesday;
                secondaryDays[3] = secondary.Wednesday;
                primaryDays[4] = primary.Thursday;
                secondaryDays[4] = secondary.Thursday;
                primaryDays[5] = primary.Friday;
                secondaryDays[5] = secondary.Friday;
                primaryDays[6] = primary.Saturday;
                secondaryDays[6] = secondary.Saturday;


                //Retrieve the primary and secondary start and end time and convert it to a 
                //first half hour to last half hour  (0-47) pseudo index
                Tuple<int, int> primaryStart = ExtractTimeFromString(primary.FromTime);
                int primaryStartHour = primaryStart.Item1;
                int primaryStartMinute = primaryStart.Item2;

                // A start minute of 0 maps to the slot's first half and any other minute to the
                // second: "09:00 AM" is slot 18, while "09:30 AM" and "09:15 AM" are both slot 19.
                // An empty FromTime parses as (0, 0) and starts at slot 0.
                int primaryStartIndex = primaryStartHour * 2 + (primaryStartMinute == 0 ? 0 : 1);
                Tuple<int, int> primaryEnd = ExtractTimeFromString(primary.ToTime);
                int primaryEndHour = primaryEnd.Item1;
                int primaryEndMinute = primaryEnd.Item2;

                int primaryEndIndex;

                // Midnight as an end time, which is also what an empty or unparsable ToTime
                // yields, makes the window run through slot 47.
                if (primaryEndHour == 0 && primaryEndMinute == 0) {
                    primaryEndIndex = 47; //Last Entry all the way at 23:59
                } else {
                    // Only minute 59 selects the second half: "04:59 PM" is slot 33 and "04:29 PM"
                    // slot 32, which matches the end times parseSubscriptionSchedule writes.
                    primaryEndIndex = primaryEndHour * 2 + (primaryEndMinute == 59 ? 1 : 0);
                }

                Tuple<int, int> secondaryStart = ExtractTimeFromString(secondary.FromTime);
                Tuple<int, int> secondaryEnd = ExtractTimeFromString(secondary.ToTime);

                int secondaryStartHour = secondaryStart.Item1;
                int secondaryStartMinute = secondaryStart.Item2;
                int secondaryEndHour = secondaryEnd.Item1;
                int secondaryEndMinute = secondaryEnd.Item2;

                // Secondary indexes follow the same rules as the primary ones.
                int secondaryStartIndex = secondaryStartHour * 2 + (secondaryStartMinute == 0 ? 0 : 1);
                int secondaryEndIndex;
                if (secondaryEndHour == 0 && secondaryEndMinute == 0) {
                    secondaryEndIndex = 47; //Last Entry all the way at 23:59
                } else {
                    secondaryEndIndex = secondaryEndHour * 2 + (secondaryEndMinute == 59 ? 1 : 0);
                }

                //Generate Schedule String representation for tagging Main (primary) schedule to a '1' and secondary schedule to a '2'
                if (primaryStartIndex >= 0 && primaryEndIndex >= 0 && secondaryStartIndex >= 0 &&
                        secondaryEndIndex >= 0) {
                    // Slot is the outer loop and day the inner one, so each group of seven
                    // characters describes one half hour across the week.
                    for (int halfHourIndex = 0; halfHourIndex < 48; halfHourIndex++) {
                        for (int dayIndex = 0; dayIndex < 7; dayIndex++) {
                            // Both bounds are inclusive; if the start index is after the end index
                            // the copy is off in every slot.
                            bool primaryOn = (halfHourIndex >= primaryStartIndex) && (halfHourIndex <= primaryEndIndex) && primaryDays[dayIndex];
                            bool secondaryOn = (halfHourIndex >= secondaryStartIndex) && (halfHourIndex <= secondaryEndIndex) && secondaryDays[dayIndex];

                            // A slot on for both copies becomes '*', for one copy '1' or '2', and
                            // for neither a space.
                            if (primaryOn && secondaryOn) {
                                schedule = schedule + "*";
                            } else if (primaryOn) {
                                schedule = schedule + "1";
                            } else if (secondaryOn) {
                                schedule = schedule + "2";
                            } else {
                                schedule = schedule + " ";
                            }
                        }
                    }
                }

            } catch (Exception ex) {
                throw ex;
            }
            return schedule;
        }

        /// <summary>
        /// Parses "hh:mm AM" or "hh:mm PM" into a 24-hour (hour, minute) pair: "12:30 AM" gives (0,
        /// 30), "04:59 PM" gives (16, 59) and "12:00 PM" stays (12, 0). Null, empty or any text
        /// that throws while parsing, such as "9:00" with no suffix, returns (0, 0).
        /// </summary>
        private Tuple<int, int> ExtractTimeFromString(string time) {
            try {
                if (time == null || time == String.Empty) {
                    return (new Tuple<int, int>(0, 0));
                }

                int hours = System.Convert.ToInt32(time.Split(':')[0]);
                int minutes = System.Convert.ToInt32(time.Split(':')[1].Split(' ')[0]);

                // Any suffix other than exactly "AM" is handled as PM, and PM hours of 12 or more
                // are left unchanged.
                if (time.Split(':')[1].Split(' ')[1] == "AM") {
                    if (hours == 12) {
                        hours = 0;
                    }
                } else if (hours < 12) {
                    hours = hours + 12;
                }

                return (new Tuple<int, int>(hours, minutes));
            } catch (Exception) { return (new Tuple<int, int>(0, 0)); }
        }

    }

}
