/*
 * Tests ServiceDispatch. Plan turns the service's start-request messages into lists of modules to
 * start, paused and missing modules, and requests to mark read. IsDue and EventFor decide when a
 * schedule fires and which pending run it creates. The last test reads schedules through
 * SchedulerDAO from the database named by the KS_Object connection string, after writing schedule,
 * event and out_sql rows directly with SQL.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using KSDAO;
using KSService;
using MitaVel;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The service host's rules (KSService): which start requests start which module, and when
    /// a schedule is due (against the product database, started by scripts/db-start.sh).
    /// </summary>
    public class ServiceHostTests
    {
        /// <summary>
        /// Builds one start request for a module id; only Server_ID, Read and IsServerPaused feed
        /// Plan here.
        /// </summary>
        private static Message Row(int id, bool read = false, bool paused = false)
        {
            return new Message { Server_ID = id, Read = read, IsServerPaused = paused };
        }

        [Fact]
        public void StartRequest_StartsItsModuleOnce()
        {
            var modules = new[] { 3, 4 };

            // Two unread requests for module 3 start it once and mark it read once.
            DispatchPlan first = ServiceDispatch.Plan(new[] { Row(3), Row(3) }, modules);
            Assert.Equal(new[] { 3 }, first.Start);
            Assert.Equal(new[] { 3 }, first.MarkRead);

            // Marked read, the same request starts nothing on the next look.
            DispatchPlan next = ServiceDispatch.Plan(new[] { Row(3, read: true) }, modules);
            Assert.Empty(next.Start);
            Assert.Empty(next.MarkRead);
        }

        [Fact]
        public void PausedOrMissingModule_IsNotStarted_ButItsRequestIsRead()
        {
            // Module 4 is paused and 9 is not in the module list, so 9 is reported missing, while
            // 1 lands only in MarkRead. All four requests are marked read in input order.
            DispatchPlan plan = ServiceDispatch.Plan(new[] { Row(4, paused: true), Row(9), Row(1), Row(3) }, new[] { 3, 4 });

            Assert.Equal(new[] { 3 }, plan.Start);
            Assert.Equal(new[] { 4 }, plan.Paused);
            Assert.Equal(new[] { 9 }, plan.Missing);
            Assert.Equal(new[] { 4, 9, 1, 3 }, plan.MarkRead);
        }

        [Fact]
        public void DueSchedule_BecomesAPendingRunOfItsEvent()
        {
            var now = new DateTime(2031, 5, 6, 8, 0, 0);
            var schedule = new Schedule { Section = 500, SectionId = 12, Priority = 2, ScheduleType = 1, Connection_ID = 7, JobStreamId = -1, Next_Date = now };

            // A schedule is due once Next_Date is reached: at exactly now it is due, but a second
            // earlier it is not.
            Assert.True(ServiceDispatch.IsDue(schedule, now));
            Assert.False(ServiceDispatch.IsDue(schedule, now.AddSeconds(-1)));

            // EventFor copies the section, id, priority, schedule type and connection from the
            // schedule, and it starts the run untriggered and incomplete, created by SYSTEM.
            Event run = ServiceDispatch.EventFor(schedule, now);
            Assert.Equal(500, run.Section);
            Assert.Equal(12, run.SectionID);
            Assert.Equal(2, run.Priority);
            Assert.Equal(1, run.ScheduledType);
            Assert.Equal(7, run.Connection_Id);
            Assert.Equal(0, run.Triggered);
            Assert.False(run.Complete);
            Assert.Equal("SYSTEM", run.Created_User);
        }

        [Fact]
        public void Schedule_IsDueUntilItsEventHasRun()
        {
            int eventId;
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString))
            {
                // The schedule fires every 60 minutes on all days and months, and the event is
                // linked to it; that event id is what SectionId carries.
                con.Open();
                // Every hour, every day.
                int scheduleId = (int)new SqlCommand("INSERT INTO schedule (description, frequency, minutes, days, months) VALUES ('every hour', 'Minutes', 60, '1111111', '111111111111') RETURNING id", con).ExecuteScalar();
                eventId = (int)new SqlCommand("INSERT INTO event (description, priority, schedule_id) VALUES ('scheduled', 3, " + scheduleId + ") RETURNING id", con).ExecuteScalar();
            }
            var dao = new SchedulerDAO(null);
            DateTime now = DateTime.Now;
            // The lambda captures now, so reassigning now later also moves the two-hour window
            // passed to GetScheduleDetails.
            Func<Schedule> read = () => dao.GetScheduleDetails(0, dao.GetHolidayDetails(), now.AddHours(-2), null).Single(s => s.SectionId == eventId);

            Schedule never = read();
            Assert.True(ServiceDispatch.IsDue(never, now));
            // Event schedules come back with Section 500 and the event's own priority.
            Assert.Equal(500, never.Section);
            Assert.Equal(3, never.Priority);

            // A pending run written now (as insertRowOutSql does) is its last run.
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString))
            {
                con.Open();
                // This row records the run, and section 500 with the event id ties it to the
                // schedule.
                new SqlCommand("INSERT INTO out_sql (section, section_id, priority, created_user) VALUES (500, " + eventId + ", 3, 'SYSTEM')", con).ExecuteNonQuery();
            }
            // now is read again, so the check runs after the pending run was written.
            now = DateTime.Now;
            Assert.False(ServiceDispatch.IsDue(read(), now));
        }
    }
}
