/*
 * Builds new Event records from an EventDefinition, or resets existing ones from it. Both paths
 * copy the definition's priority, connection and schedule type, and stamp the given user and the
 * current local time.
 */
using MitaVel;
using System;

namespace KSDAO
{
    public static class DAOHelper
    {
        /// <summary>
        /// Resets the event in place: it is marked incomplete, with status EXCEPTION_OCCURRED and
        /// zero runtime. SectionID, Section, Triggered and Changed_DT keep their old values, unlike
        /// in CreateNewEvent.
        /// </summary>
        public static void UpdateEvent (Event activeEvent, EventDefinition eventdef, string user)
        {
            activeEvent.Complete = false;
            activeEvent.Status = (int)eEventResult.EXCEPTION_OCCURRED;
            activeEvent.Runtime = 0;
            activeEvent.Priority = eventdef.Priority;
            activeEvent.Connection_Id = eventdef.ConnectionID;
            activeEvent.ScheduledType = eventdef.ScheduleType;
            activeEvent.Description = string.Empty;
            activeEvent.Created_DT = DateTime.Now;
            activeEvent.Changed_User = user;
            activeEvent.Created_User = user;
        }

        /// <summary>
        /// Links the new event to the definition through SectionID and the DEFINITION_EVENT_PAK
        /// section, and marks it not triggered. Created_DT and Changed_DT each read DateTime.Now
        /// separately.
        /// </summary>
        public static Event CreateNewEvent(EventDefinition eventdef, string user)
        {
            return new Event()
            {
                SectionID = eventdef.Id,
                Section = MitaVel.KSEntity.Section.DEFINITION_EVENT_PAK,
                Complete = false,
                Status = (int)eEventResult.EXCEPTION_OCCURRED,
                Runtime = 0,
                Triggered = (int)eEventTriggered.NOT_TRIGGERED,
                Priority = eventdef.Priority,
                Connection_Id = eventdef.ConnectionID,
                ScheduledType = eventdef.ScheduleType,
                Description = string.Empty,
                Created_DT = DateTime.Now,
                Changed_DT = DateTime.Now,
                Changed_User = user,
                Created_User = user,
            };

        }
    }
}
