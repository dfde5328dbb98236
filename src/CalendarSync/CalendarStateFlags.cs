using System;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>Auxiliary bits of a calendar item (CalendarSourceAppointment.AppointmentAuxiliaryFlags).</summary>
    [Flags]
    public enum eCalendarAuxiliaryFlags
    {
        /// <summary>The item is a copy of an item in another calendar.</summary>
        Copied = 0x1,
    }

    /// <summary>The origin names of presence appointments made from calendar lists.</summary>
    internal static class AppointmentFlags
    {
        private const string ORIGIN_OUTLOOK = "Outlook";
        private const string ORIGIN_OFFICE365 = "Office365";

        /// <summary>
        /// Outlook and Exchange calendars both give "Outlook", Office 365 gives "Office365": the names the presence
        /// object treats as groupware entries (whose subject other users see only if allowed).
        /// </summary>
        internal static string GetOriginName(CalendarSyncSource a_source)
        {
            return a_source == CalendarSyncSource.Office365 ? ORIGIN_OFFICE365 : ORIGIN_OUTLOOK;
        }

        /// <summary>True for an appointment that a calendar list made, whatever the case of the name.</summary>
        public static bool isCalendarSyncSource(string a_originName)
        {
            return string.Equals(a_originName, ORIGIN_OUTLOOK, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(a_originName, ORIGIN_OFFICE365, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class CalendarAppointmentAuxiliaryFlags
    {
        public static bool IsCopied(int a_flags)
        {
            return (a_flags & (int)eCalendarAuxiliaryFlags.Copied) != 0;
        }
    }

    /// <summary>Bits of CalendarSourceAppointment.AppointmentStateFlags: 0x1 meeting, 0x2 received, 0x4 cancelled.</summary>
    internal static class CalendarAppointmentStateFlags
    {
        private const int CANCELLED = 0x4;

        public static bool IsCancelled(int a_flags)
        {
            return (a_flags & CANCELLED) != 0;
        }
    }

    /// <summary>CalendarSourceAppointment.BusyState: 0 free, 1 tentative, 2 busy, 3 out of office, 4 working elsewhere.</summary>
    internal static class CalendarBusyStateFlags
    {
        private const int FREE = 0;
        private const int WORKING_ELSEWHERE = 4;

        public static bool IsNotStateFreeOrWorkingElsewhere(int a_busyState)
        {
            return a_busyState != FREE && a_busyState != WORKING_ELSEWHERE;
        }
    }

    /// <summary>
    /// CalendarSourceAppointment.ResponseState: 0 none (the user's own appointment, not a meeting), 1 accepted (the
    /// user takes part, as organizer or attendee), 2 tentative, 3 declined, 4 not answered.
    /// </summary>
    internal static class CalendarResponseStateFlags
    {
        private const int NONE = 0;

        public static bool IsOwnAppointment(int a_responseState)
        {
            return a_responseState == NONE;
        }
    }
}
