using System;
using System.Collections.Generic;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern
{
    /// <summary>
    /// A cancelled or changed occurrence of a series, found by the date it had in the series. Each Changed* value
    /// that is null keeps the series' value.
    /// </summary>
    [Serializable]
    public class RecurrenceException
    {
        /// <summary>The date of the occurrence in the series.</summary>
        public DateTime OriginalDate { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>The date the occurrence was moved to.</summary>
        public DateTime? ChangedDate { get; set; }
        /// <summary>The new time of day, in the occurrence's time zone.</summary>
        public TimeSpan? ChangedStartTime_TZ { get; set; }
        public bool? ChangedAllDayEvent { get; set; }
        public TimeSpan? ChangedDuration { get; set; }
        public string ChangedSubject { get; set; }
        public string ChangedLocation { get; set; }
        public string ChangedTimezoneName { get; set; }
        public ATGuid? ChangedXPhoneMeeting { get; set; }
        public int? ResponseState { get; set; }
        public List<CalendarMessageRecipient> ChangedMembers { get; set; }
    }
}
