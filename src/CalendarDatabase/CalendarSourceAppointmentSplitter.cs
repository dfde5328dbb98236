using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Splits appointment definitions into the single occurrences that fall into a UTC range: a series gives one
    /// instance per occurrence, cancelled occurrences are left out and changed ones are placed where their
    /// exception puts them. An occurrence falls into the range when it overlaps it (start before the range's end,
    /// end after its start).
    /// </summary>
    public static class CalendarSourceAppointmentSplitter
    {
        /// <summary>A range end that no occurrence reaches.</summary>
        public static readonly DateTime END_OF_TIME = DateTime.MaxValue;

        /// <summary>
        /// The occurrences of all appointments in the range: in the order of the appointments, each appointment's
        /// occurrences by start. a_convertToUtc gives instances in UTC (see <see cref="Enumerate"/>); without
        /// a_includeMembers they carry no members. a_maxSplitCount above 0 limits the occurrences per appointment.
        /// Null items are skipped; an appointment whose occurrences cannot be worked out (e.g. an unknown time
        /// zone) is logged and left out. A null list gives null.
        /// </summary>
        public static List<CalendarSourceAppointment> Split(List<CalendarSourceAppointment> a_appointments, DateTime a_start_utc, DateTime a_end_utc,
            bool a_convertToUtc, bool a_includeMembers, int a_maxSplitCount = 0)
        {
            if (a_appointments == null)
                return null;

            Dictionary<string, TimeZoneInfo> timezoneCache = new Dictionary<string, TimeZoneInfo>();
            Dictionary<CalendarType_t, Calendar> calendarCache = new Dictionary<CalendarType_t, Calendar>();
            List<CalendarSourceAppointment> result = new List<CalendarSourceAppointment>();

            foreach (CalendarSourceAppointment appointment in a_appointments.Where(a => a != null))
            {
                try
                {
                    IEnumerable<CalendarSourceAppointment> instances = Enumerate(appointment, a_start_utc, a_end_utc, a_convertToUtc, true, timezoneCache, calendarCache);
                    if (a_maxSplitCount > 0)
                        instances = instances.Take(a_maxSplitCount);

                    List<CalendarSourceAppointment> split = instances.ToList();
                    if (!a_includeMembers)
                        split.ForEach(instance => instance.MessageRecipients = null);
                    result.AddRange(split);
                }
                catch (Exception ex)
                {
                    Log.CalendarDb.WARNING(() => $"{nameof(CalendarSourceAppointmentSplitter)}: Appointment '{appointment.EntryId}' not split: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// The occurrences of one appointment that fall into the range, ordered by their UTC start, made lazily (a
        /// series without end stops where the caller stops). A single appointment gives itself as one instance.
        /// With a_ForceResolveRecurrences every instance is resolved to UTC (StartTime and EndTime in UTC, zone
        /// "UTC"), so StartTime compares with UTC times; without it an instance keeps the wall-clock time and zone
        /// of its series or exception (GetUtcStartAndEndDateTimes gives its UTC times). For
        /// a_EditFirstRecurrencesDuration see CalendarDatatypesExtensions.CreateRecurrenceInstance.
        /// </summary>
        public static IEnumerable<CalendarSourceAppointment> Enumerate(CalendarSourceAppointment a_appointment, DateTime a_StartTime_Utc, DateTime a_EndTime_Utc,
            bool a_ForceResolveRecurrences, bool a_EditFirstRecurrencesDuration,
            IDictionary<string, TimeZoneInfo> a_timezoneCache, IDictionary<CalendarType_t, Calendar> a_calendarCache)
        {
            foreach ((CalendarSourceAppointment instance, DateTime start, DateTime end) in EnumerateLocal(a_appointment, a_StartTime_Utc, a_EditFirstRecurrencesDuration, a_timezoneCache, a_calendarCache))
            {
                if (start >= a_EndTime_Utc)
                    yield break;
                if (end > a_StartTime_Utc)
                    yield return a_ForceResolveRecurrences ? CalendarDatatypesExtensions.ToUtcInstance(instance, a_timezoneCache) : instance;
            }
        }

        /// <summary>
        /// The occurrences with their UTC start and end, ordered by start (changed ones merged in); regular
        /// occurrences that end long before a_from are skipped without being made.
        /// </summary>
        private static IEnumerable<(CalendarSourceAppointment, DateTime, DateTime)> EnumerateLocal(CalendarSourceAppointment a_appointment, DateTime a_from, bool a_editFirstDuration,
            IDictionary<string, TimeZoneInfo> a_timezoneCache, IDictionary<CalendarType_t, Calendar> a_calendarCache)
        {
            if (!a_appointment.IsRecurring())
            {
                CalendarSourceAppointment single = a_appointment.Clone();
                single.RecurrenceExceptions = null;
                yield return WithUtcTimes(single, a_timezoneCache);
                yield break;
            }

            // Exceptions by the date of the occurrence they replace (a later one for the same date wins).
            Dictionary<DateTime, RecurrenceException> exceptions = new Dictionary<DateTime, RecurrenceException>();
            foreach (RecurrenceException exception in a_appointment.RecurrenceExceptions ?? Enumerable.Empty<RecurrenceException>())
                exceptions[exception.OriginalDate.Date] = exception;

            // Changed occurrences may move anywhere, so they are made first and merged in by start.
            Queue<(CalendarSourceAppointment, DateTime, DateTime)> changed = new Queue<(CalendarSourceAppointment, DateTime, DateTime)>(exceptions.Values
                .Where(exception => !exception.Cancelled)
                .Select(exception => WithUtcTimes(CalendarDatatypesExtensions.CreateRecurrenceInstance(a_appointment, exception.OriginalDate, exception, false, a_editFirstDuration, a_timezoneCache), a_timezoneCache))
                .OrderBy(occurrence => occurrence.Item2));

            Calendar calendar = a_calendarCache.GetCalendarByType(a_appointment.RecurrencePattern.Value.CalendarType);
            RecurrenceCalculator calculator = RecurrenceCalculator.FromBlob(a_appointment.RecurrencePattern.Value);
            // Time of day and zone offset shift an occurrence by less than two days from its date.
            TimeSpan reach = TimeSpan.FromDays(2) + CalendarDatatypesExtensions.GetDuration(a_appointment);
            foreach (DateTime date in calculator.GetRecurrences(a_appointment.StartTime.Date, calendar))
            {
                if (exceptions.ContainsKey(date) || (a_from > date && a_from - date > reach))
                    continue;

                (CalendarSourceAppointment, DateTime, DateTime) occurrence;
                try
                {
                    occurrence = WithUtcTimes(CalendarDatatypesExtensions.CreateRecurrenceInstance(a_appointment, date, null, false, a_editFirstDuration, a_timezoneCache), a_timezoneCache);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Past the last time that DateTime holds.
                    break;
                }

                while (changed.Count > 0 && changed.Peek().Item2 <= occurrence.Item2)
                    yield return changed.Dequeue();
                yield return occurrence;
            }

            while (changed.Count > 0)
                yield return changed.Dequeue();
        }

        private static (CalendarSourceAppointment, DateTime, DateTime) WithUtcTimes(CalendarSourceAppointment a_instance, IDictionary<string, TimeZoneInfo> a_timezoneCache)
        {
            (DateTime start, DateTime end) = CalendarDatatypesExtensions.GetUtcStartAndEndDateTimes(a_instance, a_timezoneCache);
            return (a_instance, start, end);
        }
    }
}
