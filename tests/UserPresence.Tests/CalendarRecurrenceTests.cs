/*
 * Checks how CalendarSourceAppointmentSplitter.Split turns appointments into single, non-recurring
 * instances within a time range. It covers cancelled and moved occurrences of a weekly series,
 * occurrences overlapping the range start, the optional limit on an endless series, null entries,
 * and whether UTC kind and recipients come back for the flag values used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using Xunit;

namespace UserPresence.Tests
{
    public class CalendarRecurrenceTests
    {
        private static readonly DateTime s_monday = new DateTime(2026, 3, 2);

        /// <summary>Mondays and Wednesdays 09:00-10:00 UTC from Monday 2 March 2026, with the pattern in its stored form.</summary>
        private static CalendarSourceAppointment Series(RecurrenceEndKind_t a_end, int a_count, params RecurrenceException[] a_exceptions)
        {
            var pattern = new RecurrencePatternBlob_t
            {
                RecurrenceType = RecurrenceType_t.Weekly,
                Interval = 1,
                DaysOfWeek = RecurrenceDays_t.Monday | RecurrenceDays_t.Wednesday,
                RecurrenceEndKind = a_end,
                OccurrenceCount = a_count,
            };
            return new CalendarSourceAppointment
            {
                EntryId = "series",
                Subject = "Standup",
                StartTime = s_monday.AddHours(9),
                EndTime = s_monday.AddHours(10),
                RecurrencePattern = RecurrencePatternBlob_t.FromBytes(pattern.ToBytes()),
                RecurrenceExceptions = a_exceptions.ToList(),
                MessageRecipients = new List<CalendarMessageRecipient> { new CalendarMessageRecipient { SmtpAddress = "a@example.org" } },
            };
        }

        [Fact]
        public void WeeklySeriesLeavesOutCancelledAndPlacesMovedOccurrence()
        {
            var series = Series(RecurrenceEndKind_t.AfterCount, 4,
                new RecurrenceException { OriginalDate = s_monday.AddDays(2), Cancelled = true },
                new RecurrenceException { OriginalDate = s_monday.AddDays(7), ChangedDate = s_monday.AddDays(8), ChangedStartTime_TZ = TimeSpan.FromHours(14), ChangedSubject = "Moved" });

            // Of Monday 2, Wednesday 4, Monday 9 and Wednesday 11 March, Wednesday 4 is cancelled
            // and Monday 9 is moved to Tuesday 10 at 14:00. The cancelled one still uses up one of
            // the four, so no Monday 16 appears and three instances remain.
            var instances = CalendarSourceAppointmentSplitter.Split(new List<CalendarSourceAppointment> { series }, s_monday, s_monday.AddDays(28), false, true);

            Assert.Equal(new[] { s_monday.AddHours(9), s_monday.AddDays(8).AddHours(14), s_monday.AddDays(9).AddHours(9) }, instances.Select(i => i.StartTime));
            Assert.Equal(new[] { "Standup", "Moved", "Standup" }, instances.Select(i => i.Subject));
            // The moved occurrence sets no ChangedDuration, so it keeps the series' 60 minutes.
            Assert.All(instances, i => Assert.Equal(60, (i.EndTime - i.StartTime).TotalMinutes));
            Assert.All(instances, i => Assert.False(i.IsRecurring()));
        }

        [Fact]
        public void SplitTakesOccurrencesOverlappingTheRangeUpToTheLimit()
        {
            var single = new CalendarSourceAppointment { EntryId = "single", StartTime = s_monday.AddHours(12), Duration = 30 };
            var appointments = new List<CalendarSourceAppointment> { null, Series(RecurrenceEndKind_t.Never, 0), single };

            // The range begins in the middle of Wednesday's occurrence, which still counts; the series never ends.
            var limited = CalendarSourceAppointmentSplitter.Split(appointments, s_monday.AddDays(2).AddHours(9.5), CalendarSourceAppointmentSplitter.END_OF_TIME, true, false, 3);
            // Wednesday 4 from 09:00 to 10:00 overlaps a range starting at 09:30. The single
            // appointment on Monday at 12:00 lies before the range, and the limit of 3 stops the
            // endless series after Wednesday 11.
            Assert.Equal(new[] { s_monday.AddDays(2).AddHours(9), s_monday.AddDays(7).AddHours(9), s_monday.AddDays(9).AddHours(9) }, limited.Select(i => i.StartTime));
            // With the flags true, false, every instance is UTC and its recipients are dropped.
            // The call below with false, true keeps them.
            Assert.All(limited, i => Assert.Equal(DateTimeKind.Utc, i.StartTime.Kind));
            Assert.All(limited, i => Assert.Null(i.MessageRecipients));

            var firstDay = CalendarSourceAppointmentSplitter.Split(appointments, s_monday, s_monday.AddDays(1), false, true);
            // Between Monday 00:00 and Tuesday 00:00, only the series' 09:00 occurrence and the
            // 12:00 single appointment fall in, and the null entry adds nothing.
            Assert.Equal(new[] { "series", "single" }, firstDay.Select(i => i.EntryId));
            Assert.NotNull(firstDay[0].MessageRecipients);
        }
    }
}
