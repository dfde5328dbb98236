using System.Timers;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// None is the default value and marks appointment data that is missing or invalid.
    /// </summary>
    public enum SynchronizerAppointmentType
    {
        /// <summary>The appointment data is missing or invalid.</summary>
        None,

        /// <summary>The appointment has a recurrence.</summary>
        HasPattern,

        /// <summary>The appointment has multiple recipients (is a conference invite).</summary>
        IsConference,
    }
}
