using System;
using System.Collections.Generic;
using System.Globalization;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern
{
    /// <summary>
    /// Works out the dates on which a series falls. Months and years are counted in the given calendar; a day of the
    /// month past the month's end falls on its last day (the 31st in February gives the 28th or 29th).
    /// </summary>
    public class RecurrenceCalculator
    {
        private readonly RecurrencePatternBlob_t m_pattern;

        private RecurrenceCalculator(RecurrencePatternBlob_t a_pattern)
        {
            m_pattern = a_pattern;
        }

        public static RecurrenceCalculator FromBlob(RecurrencePatternBlob_t a_blob)
        {
            return new RecurrenceCalculator(a_blob);
        }

        /// <summary>
        /// The dates of the occurrences, ascending, from a_startDate (the series' start) to the series' end; a series
        /// that never ends runs to the last date the calendar supports. A series of type None has one occurrence.
        /// </summary>
        public IEnumerable<DateTime> GetRecurrences(DateTime a_startDate, Calendar a_calendar)
        {
            DateTime start = a_startDate.Date;
            int count = 0;
            using (IEnumerator<DateTime> dates = GetPatternDates(start, a_calendar).GetEnumerator())
            {
                while (true)
                {
                    try
                    {
                        if (!dates.MoveNext())
                            yield break;
                    }
                    catch (ArgumentException)
                    {
                        // Past the last date the calendar (or DateTime) supports.
                        yield break;
                    }

                    DateTime date = dates.Current;
                    if (date < start)
                        continue;
                    if (m_pattern.RecurrenceEndKind == RecurrenceEndKind_t.ByDate && date > m_pattern.EndDate.Date)
                        yield break;
                    if (m_pattern.RecurrenceEndKind == RecurrenceEndKind_t.AfterCount && count >= m_pattern.OccurrenceCount)
                        yield break;

                    count++;
                    yield return date;
                }
            }
        }

        /// <summary>The date of the last occurrence; DateTime.MaxValue for a series that never ends.</summary>
        public DateTime GetLastRecurrence(DateTime a_startDate, Calendar a_calendar)
        {
            if (m_pattern.RecurrenceType != RecurrenceType_t.None && m_pattern.RecurrenceEndKind == RecurrenceEndKind_t.Never)
                return DateTime.MaxValue;

            DateTime last = a_startDate.Date;
            foreach (DateTime date in GetRecurrences(a_startDate, a_calendar))
                last = date;
            return last;
        }

        /// <summary>The dates the rule gives, period by period, without the series' end; may begin before a_start.</summary>
        private IEnumerable<DateTime> GetPatternDates(DateTime a_start, Calendar a_calendar)
        {
            int interval = Math.Max(1, m_pattern.Interval);
            RecurrenceDays_t days = m_pattern.DaysOfWeek != RecurrenceDays_t.None ? m_pattern.DaysOfWeek : DayFlag(a_start.DayOfWeek);

            switch (m_pattern.RecurrenceType)
            {
                case RecurrenceType_t.None:
                    yield return a_start;
                    yield break;

                case RecurrenceType_t.Daily:
                    for (DateTime date = a_start; ; date = a_calendar.AddDays(date, interval))
                        yield return date;

                case RecurrenceType_t.Weekly:
                    DateTime weekStart = a_start.AddDays(-(((int)a_start.DayOfWeek - (int)m_pattern.FirstDayOfWeek + 7) % 7));
                    for (; ; weekStart = a_calendar.AddWeeks(weekStart, interval))
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            DateTime date = a_calendar.AddDays(weekStart, i);
                            if ((days & DayFlag(date.DayOfWeek)) != 0)
                                yield return date;
                        }
                    }

                case RecurrenceType_t.Monthly:
                case RecurrenceType_t.MonthlyNth:
                    DateTime month = FirstOfMonth(a_start, a_calendar);
                    for (; ; month = a_calendar.AddMonths(month, interval))
                        yield return DateInMonth(month, a_start, days, a_calendar);

                case RecurrenceType_t.Yearly:
                case RecurrenceType_t.YearlyNth:
                    int year = a_calendar.GetYear(a_start);
                    int monthOfYear = m_pattern.MonthOfYear > 0 ? m_pattern.MonthOfYear : a_calendar.GetMonth(a_start);
                    for (; ; year += interval)
                    {
                        int monthInYear = Math.Min(monthOfYear, a_calendar.GetMonthsInYear(year));
                        yield return DateInMonth(a_calendar.ToDateTime(year, monthInYear, 1, 0, 0, 0, 0), a_start, days, a_calendar);
                    }

                default:
                    throw new NotSupportedException($"Recurrence type {m_pattern.RecurrenceType}");
            }
        }

        /// <summary>The occurrence in the month that begins on a_firstOfMonth: a day of the month, or the n-th matching day.</summary>
        private DateTime DateInMonth(DateTime a_firstOfMonth, DateTime a_start, RecurrenceDays_t a_days, Calendar a_calendar)
        {
            int daysInMonth = a_calendar.GetDaysInMonth(a_calendar.GetYear(a_firstOfMonth), a_calendar.GetMonth(a_firstOfMonth));

            if (m_pattern.RecurrenceType == RecurrenceType_t.Monthly || m_pattern.RecurrenceType == RecurrenceType_t.Yearly)
            {
                int day = m_pattern.DayOfMonth > 0 ? m_pattern.DayOfMonth : a_calendar.GetDayOfMonth(a_start);
                return a_calendar.AddDays(a_firstOfMonth, Math.Min(day, daysInMonth) - 1);
            }

            int wanted = Math.Max(1, m_pattern.WeekOfMonth);
            DateTime found = a_firstOfMonth;
            int matches = 0;
            for (int i = 0; i < daysInMonth && matches < wanted; i++)
            {
                DateTime date = a_calendar.AddDays(a_firstOfMonth, i);
                if ((a_days & DayFlag(date.DayOfWeek)) != 0)
                {
                    found = date;
                    matches++;
                }
            }
            // Fewer matches than wanted (e.g. the fifth, meaning the last): the last matching day.
            return found;
        }

        private static DateTime FirstOfMonth(DateTime a_date, Calendar a_calendar)
        {
            return a_calendar.AddDays(a_date, 1 - a_calendar.GetDayOfMonth(a_date));
        }

        private static RecurrenceDays_t DayFlag(DayOfWeek a_day)
        {
            return (RecurrenceDays_t)(1 << (int)a_day);
        }
    }
}
