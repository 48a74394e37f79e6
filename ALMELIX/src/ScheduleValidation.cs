using MitaVel;
using System;
namespace ALMELIX
{
    /// <summary>
    /// Class that validates the date and time on the schedule of a deliverable
    /// </summary>
    public class ScheduleValidation
    {
        /// <summary>
        /// Returns whether the schedule allows the current local day of the week.
        /// </summary>
        public static bool DayOfWeekIsAllowed(SubscriptionSchedule subscriptionSchedule)
        {
            switch (DateTime.Now.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return subscriptionSchedule.Sunday;
                case DayOfWeek.Monday:
                    return subscriptionSchedule.Monday;
                case DayOfWeek.Tuesday:
                    return subscriptionSchedule.Tuesday;
                case DayOfWeek.Wednesday:
                    return subscriptionSchedule.Wednesday;
                case DayOfWeek.Thursday:
                    return subscriptionSchedule.Thursday;
                case DayOfWeek.Friday:
                    return subscriptionSchedule.Friday;
                case DayOfWeek.Saturday:
                    return subscriptionSchedule.Saturday;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns whether the current local time lies within the schedule window, with both ends
        /// included.
        /// </summary>
        public static bool TimeOfDayIsAllowed(SubscriptionSchedule subscriptionSchedule)
        {
            // Conversion gives today's date with the stored time, so the window is always checked
            // against today.
            DateTime fromTime = Convert.ToDateTime(subscriptionSchedule.FromTime);
            DateTime toTime = Convert.ToDateTime(subscriptionSchedule.ToTime);
            // if toTime is 00:00 then it means the end of the day, so one more day is added
            if ((toTime.Hour == 0) && (toTime.Minute == 00))
            {
                // A window ending at 00:00 is moved to tomorrow's midnight, so 18:00 to 00:00
                // covers the rest of the evening.
                toTime = toTime.AddDays(1);
            }

            DateTime currentDateTime = DateTime.Now;
            // A window that crosses midnight, such as 22:00 to 02:00, matches from the start
            // onwards or up to the end.
            if (toTime < fromTime)
            {
                return currentDateTime >= fromTime || currentDateTime <= toTime;
            }

            if (currentDateTime >= fromTime && currentDateTime <= toTime)
            {
                return true;
            }

            return false;
        }
    }
}
