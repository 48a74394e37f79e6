using System;
using System.Collections.Generic;
using KSEnum;
using KSServiceUtility;
using MitaVel;

namespace KSService
{
    /// <summary>
    /// What one look at the start requests decides: the requests to mark read and the modules to
    /// start.
    /// </summary>
    public class DispatchPlan
    {
        public List<int> MarkRead { get; } = new List<int>();
        public List<int> Start { get; } = new List<int>();
        /// <summary>Requests for a paused module: read, not started.</summary>
        public List<int> Paused { get; } = new List<int>();
        /// <summary>Requests for a module the host does not have (not created, or unknown id).</summary>
        public List<int> Missing { get; } = new List<int>();
    }

    /// <summary>
    /// The host's rules, without threads or database: which start requests (rows of
    /// ServiceDAO.GetMessageDetail) start which module, which schedules are due, and the pending
    /// event a due schedule becomes (built as the run-now of the Web API and KSScheduleEvent of
    /// the scripting build theirs).
    /// </summary>
    public static class ServiceDispatch
    {
        /// <summary>
        /// Every unread request is marked read. It starts its module once (several rows for one
        /// module start it once) unless the row says the module is paused. Module 1 is the service
        /// itself (its scheduler looks at the schedules on every poll), so its request is only
        /// read. Read rows start nothing.
        /// </summary>
        public static DispatchPlan Plan(IEnumerable<Message> rows, ICollection<int> moduleIds)
        {
            var plan = new DispatchPlan();
            foreach (Message row in rows)
            {
                int id = row.Server_ID;
                if (row.Read || plan.MarkRead.Contains(id))
                {
                    continue;
                }
                plan.MarkRead.Add(id);
                if (id == (int)ModuleType.Scheduler)
                {
                    continue;
                }
                if (row.IsServerPaused)
                {
                    plan.Paused.Add(id);
                }
                else if (moduleIds.Contains(id))
                {
                    plan.Start.Add(id);
                }
                else
                {
                    plan.Missing.Add(id);
                }
            }
            return plan;
        }

        /// <summary>
        /// A schedule is due when its next run (SchedulerDAO.GetScheduleDetails computes it from
        /// the last run, or from the given time for one that never ran) is not after now.
        /// </summary>
        public static bool IsDue(Schedule schedule, DateTime now)
        {
            return schedule.Next_Date.HasValue && schedule.Next_Date.Value <= now;
        }

        /// <summary>
        /// The pending event of a due schedule, for SchedulerDAO.InsertEventDetails: its event
        /// (section and id), priority, schedule type, connection and job stream (Triggered, 0 when
        /// none), written by the service's user.
        /// </summary>
        public static Event EventFor(Schedule schedule, DateTime now)
        {
            return new Event
            {
                Complete = false,
                Section = schedule.Section,
                SectionID = schedule.SectionId,
                Status = 0,
                Changed_DT = now,
                Priority = schedule.Priority,
                ScheduledType = schedule.ScheduleType,
                Connection_Id = schedule.Connection_ID,
                Triggered = schedule.JobStreamId > 0 ? schedule.JobStreamId : 0,
                Changed_User = Constant.SYSTEM_USERNAME,
                Created_User = Constant.SYSTEM_USERNAME,
                Description = string.Empty
            };
        }
    }
}
