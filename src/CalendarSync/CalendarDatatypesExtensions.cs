using System;
using System.Collections.Generic;
using System.Globalization;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>Time zones, calendars and occurrences of calendar items.</summary>
    public static class CalendarDatatypesExtensions
    {
        /// <summary>
        /// The zone of that name (Windows or IANA id), kept in the cache (which may be null). A null or empty name
        /// is UTC. An unknown name throws TimeZoneNotFoundException.
        /// </summary>
        public static TimeZoneInfo GetTimezoneByName(this IDictionary<string, TimeZoneInfo> a_cache, string a_timezoneName)
        {
            if (string.IsNullOrEmpty(a_timezoneName) || a_timezoneName == TimeZoneInfo.Utc.Id)
                return TimeZoneInfo.Utc;
            if (a_cache != null && a_cache.TryGetValue(a_timezoneName, out TimeZoneInfo zone))
                return zone;

            zone = TimeZoneInfo.FindSystemTimeZoneById(a_timezoneName);
            if (a_cache != null)
                a_cache[a_timezoneName] = zone;
            return zone;
        }

        /// <summary>The calendar of that type, kept in the cache (which may be null).</summary>
        public static Calendar GetCalendarByType(this IDictionary<CalendarType_t, Calendar> a_cache, CalendarType_t a_type)
        {
            if (a_cache != null && a_cache.TryGetValue(a_type, out Calendar calendar))
                return calendar;

            switch (a_type)
            {
                case CalendarType_t.Gregorian:
                    calendar = new GregorianCalendar();
                    break;
                case CalendarType_t.Hebrew:
                    calendar = new HebrewCalendar();
                    break;
                case CalendarType_t.Hijri:
                    calendar = new HijriCalendar();
                    break;
                case CalendarType_t.UmAlQura:
                    calendar = new UmAlQuraCalendar();
                    break;
                default:
                    throw new NotSupportedException($"Calendar type {a_type}");
            }
            if (a_cache != null)
                a_cache[a_type] = calendar;
            return calendar;
        }

        /// <summary>
        /// Start and end of the appointment in UTC: the start converted from its zone, the end the start plus
        /// Duration (when above 0) or else EndTime converted.
        /// </summary>
        public static (DateTime StartTime_utc, DateTime EndTime_utc) GetUtcStartAndEndDateTimes(CalendarSourceAppointment a_appointment, IDictionary<string, TimeZoneInfo> a_timezoneCache)
        {
            TimeZoneInfo zone = a_timezoneCache.GetTimezoneByName(a_appointment.TimeZoneId);
            DateTime start = ToUtc(a_appointment.StartTime, zone);
            DateTime end = a_appointment.Duration > 0 ? start.AddMinutes(a_appointment.Duration) : ToUtc(a_appointment.EndTime, zone);
            return (start, end);
        }

        /// <summary>
        /// The occurrence of the series a_definition that falls on a_originalDate, as a single appointment: the
        /// definition's time of day, zone and duration on that date, with what a_exception (may be null) changes:
        /// date, time, zone, all-day and, unless a_ExcludeExceptionDetails, subject, location, meeting, response
        /// and members. A changed duration on the series' first occurrence is taken only with
        /// a_EditFirstRecurrencesDuration (the first occurrence is otherwise described by the definition itself).
        /// Cancelled exceptions are not looked at here. EndTime is the wall-clock end in the occurrence's zone.
        /// </summary>
        public static CalendarSourceAppointment CreateRecurrenceInstance(CalendarSourceAppointment a_definition, DateTime a_originalDate, RecurrenceException a_exception,
            bool a_ExcludeExceptionDetails, bool a_EditFirstRecurrencesDuration, IDictionary<string, TimeZoneInfo> a_timezoneCache)
        {
            CalendarSourceAppointment instance = a_definition.Clone();
            instance.RecurrencePattern = null;
            instance.RecurrenceExceptions = null;

            DateTime date = a_originalDate.Date;
            TimeSpan timeOfDay = a_definition.StartTime.TimeOfDay;
            TimeSpan duration = GetDuration(a_definition);

            if (a_exception != null)
            {
                date = a_exception.ChangedDate?.Date ?? date;
                timeOfDay = a_exception.ChangedStartTime_TZ ?? timeOfDay;
                instance.TimeZoneId = a_exception.ChangedTimezoneName ?? instance.TimeZoneId;
                instance.AllDayEvent = a_exception.ChangedAllDayEvent ?? instance.AllDayEvent;
                if (a_exception.ChangedDuration != null && (a_EditFirstRecurrencesDuration || a_originalDate.Date != a_definition.StartTime.Date))
                    duration = a_exception.ChangedDuration.Value;

                if (!a_ExcludeExceptionDetails)
                {
                    instance.Subject = a_exception.ChangedSubject ?? instance.Subject;
                    instance.Location = a_exception.ChangedLocation ?? instance.Location;
                    instance.ConferenceGuid = a_exception.ChangedXPhoneMeeting ?? instance.ConferenceGuid;
                    instance.ResponseState = a_exception.ResponseState ?? instance.ResponseState;
                    instance.MessageRecipients = a_exception.ChangedMembers ?? instance.MessageRecipients;
                }
            }

            TimeZoneInfo zone = a_timezoneCache.GetTimezoneByName(instance.TimeZoneId);
            instance.StartTime = date + timeOfDay;
            instance.Duration = (int)duration.TotalMinutes;
            // The end is reckoned in UTC, so an occurrence across a change of daylight saving time lasts its duration.
            instance.EndTime = TimeZoneInfo.ConvertTimeFromUtc(ToUtc(instance.StartTime, zone) + duration, zone);
            return instance;
        }

        /// <summary>The same appointment with StartTime and EndTime in UTC and the zone "UTC".</summary>
        internal static CalendarSourceAppointment ToUtcInstance(CalendarSourceAppointment a_instance, IDictionary<string, TimeZoneInfo> a_timezoneCache)
        {
            (DateTime start, DateTime end) = GetUtcStartAndEndDateTimes(a_instance, a_timezoneCache);
            a_instance.StartTime = start;
            a_instance.EndTime = end;
            a_instance.TimeZoneId = TimeZoneInfo.Utc.Id;
            return a_instance;
        }

        /// <summary>Duration when above 0 minutes, else EndTime - StartTime.</summary>
        internal static TimeSpan GetDuration(CalendarSourceAppointment a_appointment)
        {
            return a_appointment.Duration > 0 ? TimeSpan.FromMinutes(a_appointment.Duration) : a_appointment.EndTime - a_appointment.StartTime;
        }

        /// <summary>
        /// A wall-clock time of the zone in UTC. A time that the zone skips (the hour lost when daylight saving time
        /// begins) is taken as the same time after the change.
        /// </summary>
        internal static DateTime ToUtc(DateTime a_local, TimeZoneInfo a_zone)
        {
            DateTime local = DateTime.SpecifyKind(a_local, DateTimeKind.Unspecified);
            if (a_zone == TimeZoneInfo.Utc)
                return DateTime.SpecifyKind(local, DateTimeKind.Utc);
            if (a_zone.IsInvalidTime(local))
                local = local + (a_zone.GetUtcOffset(local.AddDays(1)) - a_zone.GetUtcOffset(local.AddDays(-1))).Duration();
            return TimeZoneInfo.ConvertTimeToUtc(local, a_zone);
        }
    }
}
