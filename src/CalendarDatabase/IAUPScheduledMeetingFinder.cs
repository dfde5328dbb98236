using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Finds accepted meetings in the calendar database (GetObject "AUPScheduledMeetingFinder"). Each method returns
    /// null instead of a task when the database is not SQL based.
    /// </summary>
    public interface IAUPScheduledMeetingFinder
    {
        /// <summary>The earliest start after a_utcNow and the meetings that start then.</summary>
        Task<FindNextMeetingStartsResult> FindNextMeetingStartsAsync(DateTime a_utcNow);

        /// <summary>The occurrences of the meeting that run at a_utcNow, and those that start next after it.</summary>
        Task<FindCurrentAndNextAppointmentsResult> FindCurrentAndNextAppointmentsAsync(ATGuid a_meetingGuid, DateTime a_utcNow);

        /// <summary>The occurrences of all meetings that run at a_utcNow.</summary>
        Task<IList<ScheduledMeetingAppointment>> FindCurrentMeetingAppointmentsAsync(DateTime a_utcNow);
    }

    public class FindNextMeetingStartsResult
    {
        public FindNextMeetingStartsResult(DateTime a_startTimeUtc, ISet<ATGuid> a_meetingGuids)
        {
            StartTime_utc = a_startTimeUtc;
            MeetingGuids = a_meetingGuids;
        }

        /// <summary>DateTime.MaxValue when no meeting starts later.</summary>
        public DateTime StartTime_utc { get; }
        public ISet<ATGuid> MeetingGuids { get; }
    }

    public class FindCurrentAndNextAppointmentsResult
    {
        public FindCurrentAndNextAppointmentsResult(List<ScheduledMeetingAppointment> a_current, List<ScheduledMeetingAppointment> a_next)
        {
            CurrentAppointments = a_current;
            NextAppointments = a_next;
        }

        public List<ScheduledMeetingAppointment> CurrentAppointments { get; }
        /// <summary>The occurrences that share the earliest start after now.</summary>
        public List<ScheduledMeetingAppointment> NextAppointments { get; }
    }

    /// <summary>One occurrence of a meeting in a user's calendar.</summary>
    public class ScheduledMeetingAppointment
    {
        public DateTime StartTime_utc { get; set; }
        /// <summary>Key of the stored definition the occurrence belongs to.</summary>
        public string CalendarDefinitionKey { get; set; }
        /// <summary>The user in whose calendar the occurrence is.</summary>
        public ATGuid OrganizerGuid { get; set; }
        public CalendarSourceAppointment CalendarAppointmentInstance { get; set; }
    }
}
