using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>The calendar a list comes from; stored as a byte in the calendar database.</summary>
    public enum CalendarSyncSource : byte
    {
        /// <summary>No source given.</summary>
        NONE,
        /// <summary>Read without knowing the source.</summary>
        Unknown,
        /// <summary>A client's Outlook calendar.</summary>
        Outlook,
        Exchange,
        Office365,
    }

    /// <summary>How a list was obtained.</summary>
    public enum CalendarSyncMethod
    {
        NONE,
        Unknown,
        /// <summary>The list is the complete calendar of the sync range; what it lacks there is deleted.</summary>
        Final,
    }

    /// <summary>
    /// One calendar list of one user from one source. Appointments are the single occurrences for the user's
    /// presence; ComplexAppointments the definitions (series with their recurrence) for the calendar database,
    /// null where the source sent none. The list covers SyncDays days from SyncStartTime (0: none,
    /// int.MaxValue: all that follow).
    /// </summary>
    [Serializable]
    public class CalendarAppointmentListData
    {
        public CalendarAppointmentListData()
        {
            SyncStartTime = DateTime.UtcNow;
            Appointments = new List<CalendarSourceAppointment>();
        }

        public ATGuid UserGuid { get; set; }
        public CalendarSyncSource SyncSource { get; set; }
        public CalendarSyncMethod SyncMethod { get; set; }
        /// <summary>UTC time the source read the calendar (when the list was made); the sync range begins here.</summary>
        public DateTime SyncStartTime { get; }
        public int SyncDays { get; set; }
        public List<CalendarSourceAppointment> Appointments { get; }
        public List<CalendarSourceAppointment> ComplexAppointments { get; set; }

        /// <summary>The origin name that presence appointments made from the list carry (see AppointmentFlags).</summary>
        public string SourceOrigin
        {
            get
            {
                return AppointmentFlags.GetOriginName(SyncSource);
            }
        }

        /// <summary>One id per user and source: a newer list replaces an older one that is still waiting.</summary>
        public string CreateId()
        {
            return $"{UserGuid}/{SyncSource}";
        }
    }
}
