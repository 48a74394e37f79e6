/*
 * Checks how Schedule.CalculateNextScheduleDate picks the next run for daily, weekly, monthly and
 * minute-interval schedules, and how holidays are skipped. Each test builds a schedule through
 * NewSchedule, with every day and month enabled and a 09:00 daily time, then reads the result back
 * through Next. Calls on the same schedule overwrite Next_Date, so each assert stands on its own
 * inputs.
 */
using System;
using System.Collections.Generic;
using MitaVel;
using Xunit;

namespace Backend.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Each mask holds one character per day or month, and a '1' enables that slot; days count
        /// from Sunday, as the weekly test shows.
        /// </summary>
        private const string AllDays = "1111111";
        private const string AllMonths = "111111111111";

        // 2024-03-04 is a Monday.
        private static Schedule NewSchedule(string frequency, string days = AllDays)
        {
            // Only the time of Daily_Time shows up in the expected results; its 1900 date never
            // appears in a next run.
            return new Schedule
            {
                Frequency = frequency,
                Days_7 = days,
                Months_12 = AllMonths,
                Daily_Time = new DateTime(1900, 1, 1, 9, 0, 0)
            };
        }

        /// <summary>
        /// The tests use no return value from CalculateNextScheduleDate; it stores its result on
        /// the schedule, so Next reads Next_Date right after the call.
        /// </summary>
        private static DateTime? Next(Schedule s, DateTime current, DateTime? lastRun = null)
        {
            s.CalculateNextScheduleDate(current, lastRun);
            return s.Next_Date;
        }

        [Fact]
        public void Daily_RunsAtDailyTime_TodayOrTomorrow()
        {
            Schedule s = NewSchedule(Schedule.FREQUENCY_DAILY);

            Assert.Equal(new DateTime(2024, 3, 4, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 8, 0, 0)));
            // At 10:00 with a run at 09:00:05 today, today's slot is spent, so the next run is
            // tomorrow at 09:00.
            Assert.Equal(new DateTime(2024, 3, 5, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 10, 0, 0), new DateTime(2024, 3, 4, 9, 0, 5)));
            // Slot missed since the last run is due.
            Assert.Equal(new DateTime(2024, 3, 4, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 10, 0, 0), new DateTime(2024, 3, 3, 9, 0, 5)));
        }

        [Fact]
        public void Weekly_FollowsDayMask_SundayFirst()
        {
            Schedule s = NewSchedule(Schedule.FREQUENCY_WEEKLY, "0100010"); // Monday, Friday

            // From Monday noon, Monday's slot has passed, so the first enabled day is Friday the
            // 8th.
            Assert.Equal(new DateTime(2024, 3, 8, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 12, 0, 0)));

            // Week_Day 1 = Sunday, so 4 = Wednesday.
            s.Week_Day = 4;
            s.Days_7 = AllDays;
            // Week_Day wins over a mask that allows every day: the result is Wednesday the 6th,
            // not Tuesday.
            Assert.Equal(new DateTime(2024, 3, 6, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 12, 0, 0)));
        }

        [Fact]
        public void Monthly_DayPastMonthEnd_FallsOnLastDay()
        {
            Schedule s = NewSchedule(Schedule.FREQUENCY_MONTHLY);
            s.Month_Day = 31;

            // April has 30 days, so day 31 clamps to April 30.
            Assert.Equal(new DateTime(2024, 4, 30, 9, 0, 0), Next(s, new DateTime(2024, 4, 10)));
            // Once the April 30 run is recorded, May has 31 days and gets its real day 31.
            Assert.Equal(new DateTime(2024, 5, 31, 9, 0, 0), Next(s, new DateTime(2024, 4, 30, 10, 0, 0), new DateTime(2024, 4, 30, 9, 0, 1)));
        }

        [Fact]
        public void Minutes_EveryIntervalWithinWindow()
        {
            Schedule s = NewSchedule(Schedule.FREQUENCY_MINUTES);
            s.Minutes = 15;
            s.Start_Time = new DateTime(1900, 1, 1, 9, 0, 0);
            s.End_Time = new DateTime(1900, 1, 1, 17, 0, 0);

            // Slots are counted from Start_Time in 15-minute steps, so 10:07 falls between 10:00
            // and 10:15 and the run is at 10:15.
            Assert.Equal(new DateTime(2024, 3, 4, 10, 15, 0), Next(s, new DateTime(2024, 3, 4, 10, 7, 0)));
            // End_Time itself is still a valid slot.
            Assert.Equal(new DateTime(2024, 3, 4, 17, 0, 0), Next(s, new DateTime(2024, 3, 4, 16, 50, 0)));
            // Past End_Time, the next slot is Start_Time on the following day.
            Assert.Equal(new DateTime(2024, 3, 5, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 17, 5, 0)));
        }

        [Fact]
        public void Holiday_IsSkipped_WhenHolidaysSet()
        {
            Schedule s = NewSchedule(Schedule.FREQUENCY_DAILY);
            s.HolidayList = new List<Holiday>
            {
                new Holiday { DayOff_D = new DateTime(2024, 3, 5), Active = true },
                new Holiday { DayOff_D = new DateTime(2000, 3, 6), Active = true, Perpetual = true }
            };

            // With Holidays off, the holiday list is ignored and the 5th runs.
            Assert.Equal(new DateTime(2024, 3, 5, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 10, 0, 0)));

            s.Holidays = true;
            // With Holidays on, the dated holiday skips the 5th, and the perpetual one, dated
            // 2000, still skips the 6th by month and day, which leaves the 7th.
            Assert.Equal(new DateTime(2024, 3, 7, 9, 0, 0), Next(s, new DateTime(2024, 3, 4, 10, 0, 0)));
        }
    }
}
