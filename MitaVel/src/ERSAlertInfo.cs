/*
 * Plain record of one alert's event and package ids, key, priority, schedule type, reuse flag and
 * connection id.
 */
using System;

namespace MitaVel
{
    public class ERSAlertInfo
    {
        public Int32 EventID { get; set; }
        public Int32 EventPakID { get; set; }
        public string UKey { get; set; }
        public Int32 Priority { get; set; }
        public Int32 ScheduleType { get; set; }
        public bool ReUse { get; set; }
        public Int32 ConnectionID { get; set; }
    }
}
