/*
 * Provides helpers for the calendar database: a hex string hash, the UTC start and end of the time
 * span an appointment covers, and a bullet list formatter. CalculateUtcClipDateTimes takes an
 * appointment's first occurrence, moves its end to the last recurrence, and applies any recurrence
 * exceptions that move the first or last occurrence. It then converts both ends from the
 * appointment's time zone to UTC. On failure it logs the error, adds a warning naming the user
 * when the time zone is missing, and rethrows.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    public static class CalendarExtensions
    {
        /// <summary>
        /// Hashes a string into lowercase hex; the caller supplies the algorithm instance.
        /// </summary>
        public static string ComputeStringHash(this HashAlgorithm a_HashAlgo, string a_Value)
        {
            // UTF-16 little-endian bytes; another encoding would change every hash compared with
            // values computed before.
            byte[] bytes = Encoding.Unicode.GetBytes(a_Value);
            byte[] hash = a_HashAlgo.ComputeHash(bytes);

            var applicationKeyHash = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                // Two lowercase hex digits per byte, so byte 10 becomes "0a" and a 32-byte hash
                // gives 64 characters.
                applicationKeyHash.AppendFormat("{0:x2}", b);
            }
            return applicationKeyHash.ToString();
        }

        /// <summary>
        /// Returns the UTC start of the first occurrence and the UTC end of the last one, or
        /// DateTime.MaxValue as the end when there is no last recurrence.
        /// </summary>
        public static (DateTime StartClippedDateTime, DateTime EndClippedDateTime) CalculateUtcClipDateTimes(this CalendarSourceAppointment a_item
            , IDictionary<CalendarType_t, Calendar> a_CalendarCache = null
            , IDictionary<string, TimeZoneInfo> a_TimezoneCache = null
            , ATGuid? a_userGuid = null)
        {

            (DateTime startDate, DateTime endDate) clipDateTimes = new();
            string timeZoneNameOfFailure = string.Empty;

            try
            {
                DateTime startDate = a_item.StartTime.Date;
                TimeSpan startTime = a_item.StartTime.TimeOfDay;
                string startTimezone = a_item.TimeZoneId;

                DateTime endDate = startDate;
                TimeSpan endTime = startTime;
                string endTimezone = a_item.TimeZoneId;
                // A positive Duration in minutes takes priority; otherwise the length is EndTime
                // minus StartTime.
                TimeSpan duration = a_item.Duration > 0 ? TimeSpan.FromMinutes(a_item.Duration) : (a_item.EndTime - a_item.StartTime);

                // Matches only a non-null pattern whose type is not None; other appointments keep
                // the start date as their end date.
                if (a_item.RecurrencePattern is { RecurrenceType: not RecurrenceType_t.None } recurrence)
                {
                    if (recurrence.RecurrenceEndKind == RecurrenceEndKind_t.Never)
                        clipDateTimes.endDate = DateTime.MaxValue;

                    Calendar calendar = a_CalendarCache.GetCalendarByType(recurrence.CalendarType);
                    var recurrenceCalculator = RecurrencePattern.RecurrenceCalculator.FromBlob(recurrence);
                    // The end date becomes the date of the last occurrence, computed in the
                    // calendar system that the pattern names.
                    endDate = recurrenceCalculator.GetLastRecurrence(startDate, calendar);
                }

                if (a_item.RecurrenceExceptions != null)
                    foreach (var recurrenceException in a_item.RecurrenceExceptions)
                    {
                        // Cancelled exceptions have no effect on the clip dates.
                        if (recurrenceException.Cancelled)
                            continue;

                        // An exception on the first occurrence moves the start. One on the last
                        // occurrence moves the end and may change the duration. When start and end
                        // dates are equal, only this start branch runs.
                        if (recurrenceException.OriginalDate == startDate)
                        {
                            if (recurrenceException.ChangedDate != null)
                                startDate = recurrenceException.ChangedDate.Value;

                            if (recurrenceException.ChangedStartTime_TZ != null)
                                startTime = recurrenceException.ChangedStartTime_TZ.Value;

                            if (recurrenceException.ChangedTimezoneName != null)
                                startTimezone = recurrenceException.ChangedTimezoneName;
                        }
                        else if (recurrenceException.OriginalDate == endDate)
                        {
                            if (recurrenceException.ChangedDate != null)
                                endDate = recurrenceException.ChangedDate.Value;

                            if (recurrenceException.ChangedStartTime_TZ != null)
                                endTime = recurrenceException.ChangedStartTime_TZ.Value;

                            if (recurrenceException.ChangedTimezoneName != null)
                                endTimezone = recurrenceException.ChangedTimezoneName;

                            if (recurrenceException.ChangedDuration != null)
                                duration = recurrenceException.ChangedDuration.Value;
                        }
                    }

                // Local wall-clock start in the appointment's time zone, not yet UTC.
                DateTime ctxStart = startDate + startTime;

                if (!string.IsNullOrEmpty(startTimezone))
                {
                    // Records the zone name before the lookup so the catch block can name the zone
                    // that failed.
                    timeZoneNameOfFailure = startTimezone;
                    var timeSone = a_TimezoneCache.GetTimezoneByName(startTimezone);
                    clipDateTimes.startDate = TimeZoneInfo.ConvertTimeToUtc(ctxStart, timeSone);
                }
                else
                {
                    // No time zone means the time is taken as UTC already; SpecifyKind only
                    // relabels it without shifting it.
                    clipDateTimes.startDate = DateTime.SpecifyKind(ctxStart, DateTimeKind.Utc);
                }

                if (endDate != DateTime.MaxValue)
                {
                    // The end is the last occurrence's start plus the duration: a 09:00 start
                    // lasting 90 minutes ends at 10:30 on that day.
                    DateTime ctxEnd = endDate + endTime + duration;

                    if (!string.IsNullOrEmpty(endTimezone))
                    {
                        timeZoneNameOfFailure = endTimezone;
                        var timeSone = a_TimezoneCache.GetTimezoneByName(endTimezone);
                        clipDateTimes.endDate = TimeZoneInfo.ConvertTimeToUtc(ctxEnd, timeSone);
                    }
                    else
                    {
                        clipDateTimes.endDate = DateTime.SpecifyKind(ctxEnd, DateTimeKind.Utc);
                    }
                }
                else
                {
                    clipDateTimes.endDate = DateTime.MaxValue;
                }

                return clipDateTimes;
            }
            catch (Exception ex)
            {
                // A missing time zone gets an extra warning with the user's name; every failure is
                // still logged and rethrown to the caller.
                if (ex is TimeZoneNotFoundException)
                    LogTimeZoneNotFound(a_userGuid, timeZoneNameOfFailure);

                Log.CalendarDb.ERROR(() => $"{nameof(CalendarExtensions)}: Failed to calculate Clip DateTimes: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Appends the user's name to the warning only when one can be looked up.
        /// </summary>
        private static void LogTimeZoneNotFound(ATGuid? a_userGuid, string a_missingTimeZone)
        {
            var optionalUser = string.Empty;

            if (TryGetUserName(a_userGuid, out string userName))
                optionalUser = " for the user '" + userName + "'";

            Log.CalendarDb.WARNING(() => "The TimezoneID '" + a_missingTimeZone + "'" + optionalUser + " was not found on the computer and needs to be set up");
        }

        /// <summary>
        /// Returns true only when a non-blank name was built. A null GUID returns false, and any
        /// exception from the user lookup is swallowed.
        /// </summary>
        private static bool TryGetUserName(ATGuid? a_userGuid, out string a_name)
        {
            a_name = string.Empty;

            try
            {
                if (!a_userGuid.HasValue)
                    return false;

                var user = IntUserPresenceServices.Instance.UserManager.UserGet(a_userGuid.Value);
                a_name = user.FirstName + " " + user.LastName;
            }
            catch (Exception) { }

            return !string.IsNullOrWhiteSpace(a_name);
        }

        /// <summary>
        /// Puts each item on its own line after the symbol, so items "a" and "b" give "- a" and "-
        /// b", each ending in a newline; a null sequence gives an empty string.
        /// </summary>
        public static string ToBulletPointsList(this System.Collections.IEnumerable a_items, string a_symbol = "- ")
        {
            if (a_items == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (var item in a_items)
                sb.AppendLine(a_symbol + item);

            return sb.ToString();
        }
    }
}
