/*
 * Checks the UTC clip range that CalculateUtcClipDateTimes gives for a single appointment, for a
 * four-time weekly series whose last occurrence is moved later, and for a series that never ends.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using Xunit;

namespace UserPresence.Tests
{
    public class CalendarClipTimesTests
    {
        private static readonly DateTime s_monday = new DateTime(2026, 3, 2);

        /// <summary>
        /// Builds a Monday-and-Wednesday series from Monday 2 March at 09:00. Each occurrence lasts
        /// 60 minutes by Duration rather than by an EndTime. OccurrenceCount 4 gives Monday 2,
        /// Wednesday 4, Monday 9 and Wednesday 11 March when the end kind is AfterCount.
        /// </summary>
        private static CalendarSourceAppointment Weekly(RecurrenceEndKind_t a_end, params RecurrenceException[] a_exceptions) => new CalendarSourceAppointment
        {
            StartTime = s_monday.AddHours(9),
            Duration = 60,
            RecurrencePattern = new RecurrencePatternBlob_t
            {
                RecurrenceType = RecurrenceType_t.Weekly,
                DaysOfWeek = RecurrenceDays_t.Monday | RecurrenceDays_t.Wednesday,
                RecurrenceEndKind = a_end,
                OccurrenceCount = 4,
            },
            RecurrenceExceptions = new List<RecurrenceException>(a_exceptions),
        };

        [Fact]
        public void ClipTimesCoverTheWholeSeriesWithItsChangedEnds()
        {
            var single = new CalendarSourceAppointment { StartTime = s_monday.AddHours(9), EndTime = s_monday.AddHours(11) };
            var (start, end) = single.CalculateUtcClipDateTimes();
            Assert.Equal((s_monday.AddHours(9), s_monday.AddHours(11)), (start, end));

            // Mondays and Wednesdays, four times: the last occurrence (Wednesday 11 March) is moved to Thursday 14:00 for 30 minutes.
            var moved = Weekly(RecurrenceEndKind_t.AfterCount,
                new RecurrenceException { OriginalDate = s_monday.AddDays(9), ChangedDate = s_monday.AddDays(10), ChangedStartTime_TZ = TimeSpan.FromHours(14), ChangedDuration = TimeSpan.FromMinutes(30) });
            var clip = moved.CalculateUtcClipDateTimes(new Dictionary<CalendarType_t, System.Globalization.Calendar>(), new Dictionary<string, TimeZoneInfo>());
            Assert.Equal(s_monday.AddHours(9), clip.StartClippedDateTime);
            // The original last occurrence would end on Wednesday 11 March at 10:00. The moved one
            // ends on Thursday 12 March at 14:30 (14:00 plus 30 minutes), so the clip end follows
            // the changed end.
            Assert.Equal(s_monday.AddDays(10).AddHours(14.5), clip.EndClippedDateTime);
            Assert.Equal(DateTimeKind.Utc, clip.EndClippedDateTime.Kind);

            // A series with no end has no last occurrence, so its clip end is DateTime.MaxValue.
            Assert.Equal(DateTime.MaxValue, Weekly(RecurrenceEndKind_t.Never).CalculateUtcClipDateTimes().EndClippedDateTime);
        }
    }
}
