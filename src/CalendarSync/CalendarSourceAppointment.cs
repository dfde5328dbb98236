using System;
using System.Collections.Generic;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// An appointment as a calendar source reports it: a single appointment, one occurrence of a series, or (with
    /// RecurrencePattern) a whole series with its changed and cancelled occurrences. StartTime and EndTime are
    /// wall-clock times in TimeZoneId; without a zone they are UTC.
    /// </summary>
    [Serializable]
    public class CalendarSourceAppointment
    {
        /// <summary>The item's id in the source calendar; the same for all occurrences of a series.</summary>
        public string EntryId { get; set; }
        public DateTime LastModificationTime { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>Minutes; a value above 0 takes precedence over EndTime - StartTime.</summary>
        public int Duration { get; set; }
        public string TimeZoneId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        /// <summary>The source's categories, separated by ';' ("@name" names a presence profile).</summary>
        public string Category { get; set; }
        public bool AllDayEvent { get; set; }
        public bool Private { get; set; }
        /// <summary>See <see cref="CalendarBusyStateFlags"/>.</summary>
        public int BusyState { get; set; }
        /// <summary>See <see cref="CalendarResponseStateFlags"/>.</summary>
        public int ResponseState { get; set; }
        public string OrganizerName { get; set; }
        public string OrganizerEmail { get; set; }
        /// <summary>The conference (meeting) the appointment belongs to; empty for none.</summary>
        public ATGuid ConferenceGuid { get; set; }
        public ATGuid ConferenceOwnerGuid { get; set; }
        /// <summary>See <see cref="CalendarAppointmentStateFlags"/>.</summary>
        public int AppointmentStateFlags { get; set; }
        /// <summary>Bits of <see cref="eCalendarAuxiliaryFlags"/>.</summary>
        public int AppointmentAuxiliaryFlags { get; set; }
        public RecurrencePatternBlob_t? RecurrencePattern { get; set; }
        public List<RecurrenceException> RecurrenceExceptions { get; set; }
        public List<CalendarMessageRecipient> MessageRecipients { get; set; }

        /// <summary>True for a series: a recurrence pattern of a type other than None.</summary>
        public bool IsRecurring()
        {
            return RecurrencePattern is { RecurrenceType: not RecurrenceType_t.None };
        }

        /// <summary>A shallow copy (lists are shared).</summary>
        internal CalendarSourceAppointment Clone()
        {
            return (CalendarSourceAppointment)MemberwiseClone();
        }
    }

    /// <summary>An attendee of a calendar item.</summary>
    [Serializable]
    public class CalendarMessageRecipient
    {
        public string DisplayName { get; set; }
        public string SmtpAddress { get; set; }
        /// <summary>The address in the source's own form (the SMTP address where the source has no other).</summary>
        public string EmailAddress { get; set; }
    }
}
