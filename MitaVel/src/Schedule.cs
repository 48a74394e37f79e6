using System;
using System.Collections.Generic;
using GarbeTec;
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// A schedule row and, after CalculateNextScheduleDate, its next run date.
    /// </summary>
    public class Schedule : KSEntity
    {
        /// <summary>
        /// Same value as Id; the scheduler list reads the id column into it.
        /// </summary>
        [JsonIgnore]
        public int ID
        {
            get { return Id; }
            set { Id = value; }
        }

        public bool Active { get; set; }
        public string Notes { get; set; }
        public string Notes_show { get; set; }

        public string Frequency { get; set; }
        public string FrequencyDescription { get; set; }

        /// <summary>
        /// 7 characters, Sunday first; '1' marks a run day.
        /// </summary>
        public string Days_7 { get; set; }

        /// <summary>
        /// 12 characters, January first; '1' marks a run month.
        /// </summary>
        public string Months_12 { get; set; }

        public DateTime? First_date { get; set; }
        public DateTime? Last_date { get; set; }
        public DateTime? Start_Time { get; set; }
        public DateTime? End_Time { get; set; }
        public DateTime? Daily_Time { get; set; }
        public int Minutes { get; set; }
        public int Week_Day { get; set; }
        public int Month_Day { get; set; }
        public int Annual_day { get; set; }
        public DateTime? Annual_date { get; set; }

        /// <summary>
        /// True when holiday dates are skipped.
        /// </summary>
        public bool Holidays { get; set; }
        public List<Holiday> HolidayList { get; set; }

        public DateTime? Next_Date { get; set; }
        public DateTime? LastRunDateTime { get; set; }
        public DateTime? LastCheckedDate { get; set; }

        public int ScheduleType { get; set; }
        public int SectionId { get; set; }
        public int Section { get; set; }
        public int EventId { get; set; }
        public string EventDescription { get; set; }
        public int ApplicationID { get; set; }
        public string ApplicationName { get; set; }
        public int Connection_ID { get; set; }
        public int Priority { get; set; }
        public bool ReUse { get; set; }
        public int JobStreamId { get; set; }
        public string JobStreamName { get; set; }
        public string Mapping { get; set; }

        /// <summary>
        /// Frequency values understood by CalculateNextScheduleDate (case-insensitive; the first
        /// letters are enough, "M" alone is Monthly). Empty means Minutes when Minutes is above
        /// zero, otherwise Daily.
        /// </summary>
        public const string FREQUENCY_MINUTES = "Minutes";
        public const string FREQUENCY_DAILY = "Daily";
        public const string FREQUENCY_WEEKLY = "Weekly";
        public const string FREQUENCY_MONTHLY = "Monthly";
        public const string FREQUENCY_ANNUALLY = "Annually";

        /// <summary>
        /// Days searched ahead before giving up; covers every annual date including Feb 29.
        /// </summary>
        private const int MAX_DAYS_AHEAD = 366 * 8;

        private enum RunFrequency { Minutes, Daily, Weekly, Monthly, Annually }

        /// <summary>
        /// Sets Next_Date to the first run time after lastRunDate, or from currentDate on when the
        /// schedule has never run; a slot missed since the last run is therefore returned (due).
        /// No run time within the search range gives DateTime.MaxValue, so Next_Date is never null.
        /// </summary>
        public void CalculateNextScheduleDate(DateTime currentDate, DateTime? lastRunDate)
        {
            DateTime from = lastRunDate.HasValue ? lastRunDate.Value.AddTicks(1) : currentDate;
            DateTime? firstDate = OrNull(First_date);
            if (firstDate.HasValue && from < firstDate.Value)
                from = firstDate.Value;

            RunFrequency frequency = GetRunFrequency();
            int maxDays = Math.Min(MAX_DAYS_AHEAD, (DateTime.MaxValue.Date - from.Date).Days);
            for (int i = 0; i <= maxDays; i++)
            {
                DateTime day = from.Date.AddDays(i);
                if (!IsRunDay(day, frequency)) continue;

                foreach (TimeSpan time in GetRunTimes(frequency))
                {
                    if (day + time >= from)
                    {
                        Next_Date = day + time;
                        return;
                    }
                }
            }
            Next_Date = DateTime.MaxValue;
        }

        private RunFrequency GetRunFrequency()
        {
            string f = (Frequency ?? string.Empty).Trim().ToUpperInvariant();
            if (f.StartsWith("MI")) return RunFrequency.Minutes;
            if (f.StartsWith("M")) return RunFrequency.Monthly;
            if (f.StartsWith("D")) return RunFrequency.Daily;
            if (f.StartsWith("W")) return RunFrequency.Weekly;
            if (f.StartsWith("A") || f.StartsWith("Y")) return RunFrequency.Annually;
            return Minutes > 0 ? RunFrequency.Minutes : RunFrequency.Daily;
        }

        /// <summary>
        /// Day and month masks, holidays (when Holidays is set) and the frequency's own day rule.
        /// </summary>
        private bool IsRunDay(DateTime day, RunFrequency frequency)
        {
            if (!IsMarked(Days_7, (int)day.DayOfWeek) || !IsMarked(Months_12, day.Month - 1))
                return false;
            if (Holidays && IsHoliday(day))
                return false;

            switch (frequency)
            {
                case RunFrequency.Weekly:
                    // Week_Day is 1 (Sunday) to 7 (Saturday); other values leave the day mask alone.
                    return Week_Day < 1 || Week_Day > 7 || (int)day.DayOfWeek == Week_Day - 1;
                case RunFrequency.Monthly:
                    // Days past the month's end fall on its last day (31 runs on Apr 30).
                    int monthDay = Math.Max(1, Math.Min(Month_Day, DateTime.DaysInMonth(day.Year, day.Month)));
                    return day.Day == monthDay;
                case RunFrequency.Annually:
                    DateTime? annualDate = OrNull(Annual_date);
                    if (annualDate.HasValue)
                    {
                        // Feb 29 falls on Feb 28 in other years.
                        int annualDay = Math.Min(annualDate.Value.Day, DateTime.DaysInMonth(day.Year, annualDate.Value.Month));
                        return day.Month == annualDate.Value.Month && day.Day == annualDay;
                    }
                    int daysInYear = DateTime.IsLeapYear(day.Year) ? 366 : 365;
                    return day.DayOfYear == Math.Max(1, Math.Min(Annual_day, daysInYear));
                default:
                    return true;
            }
        }

        /// <summary>
        /// Times of day in ascending order: every Minutes minutes from Start_Time to End_Time for
        /// Minutes, otherwise Daily_Time (or Start_Time when no daily time is set).
        /// </summary>
        private IEnumerable<TimeSpan> GetRunTimes(RunFrequency frequency)
        {
            // A missing start or end time means 00:00:00 or 23:59:59, as the DAO stores them.
            TimeSpan start = DateCalculation.GetSqlDateTime(OrNull(Start_Time), true).Value.TimeOfDay;
            TimeSpan end = DateCalculation.GetSqlDateTime(OrNull(End_Time), false).Value.TimeOfDay;

            if (frequency != RunFrequency.Minutes || Minutes <= 0)
            {
                DateTime? dailyTime = OrNull(Daily_Time);
                yield return dailyTime.HasValue ? dailyTime.Value.TimeOfDay : start;
                yield break;
            }

            // An end before the start runs the window to the end of the day.
            if (end < start) end = new TimeSpan(23, 59, 59);
            for (TimeSpan time = start; time <= end; time = time.Add(TimeSpan.FromMinutes(Minutes)))
                yield return time;
        }

        private bool IsHoliday(DateTime day)
        {
            if (HolidayList == null) return false;
            foreach (Holiday holiday in HolidayList)
            {
                if (holiday == null || !holiday.Active || !holiday.DayOff_D.HasValue) continue;
                DateTime off = holiday.DayOff_D.Value;
                // Perpetual holidays repeat on the same month and day every year.
                if (holiday.Perpetual ? (off.Month == day.Month && off.Day == day.Day) : off.Date == day)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An empty mask marks everything; positions beyond a short mask are unmarked.
        /// </summary>
        private static bool IsMarked(string mask, int index)
        {
            if (string.IsNullOrEmpty(mask)) return true;
            return index < mask.Length && (mask[index] == '1' || char.ToUpperInvariant(mask[index]) == 'Y');
        }

        /// <summary>
        /// The DAO reads a missing date as DateTime.MinValue; treat it as not set.
        /// </summary>
        private static DateTime? OrNull(DateTime? value)
        {
            return value == DateTime.MinValue ? null : value;
        }
    }
}
