/*
 * Groups a schedule type with its next run date, day selectors, an optional daily time and a
 * rounded date.
 */
using System;

namespace MitaVel
{
    public class ScheduleHelper
    {
        public ScheduleType ScheduleType { get; set; }

        public DateTime NextRunDate { get; set; }

        public int WeekDay { get; set; }

        public int MonthDay { get; set; }

        public int AnnualDate { get; set; }

        public DateTime? DailyTime { get; set; }

        public DateTime RoundedDate { get; set; }
    }
}
