namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>How a series repeats.</summary>
    public enum RecurrenceType_t : byte
    {
        /// <summary>No recurrence: a single appointment.</summary>
        None,
        /// <summary>Every Interval days.</summary>
        Daily,
        /// <summary>On the DaysOfWeek of every Interval-th week.</summary>
        Weekly,
        /// <summary>On DayOfMonth of every Interval-th month.</summary>
        Monthly,
        /// <summary>On the WeekOfMonth-th of the DaysOfWeek of every Interval-th month (e.g. the second Tuesday).</summary>
        MonthlyNth,
        /// <summary>On DayOfMonth of MonthOfYear, every Interval years.</summary>
        Yearly,
        /// <summary>On the WeekOfMonth-th of the DaysOfWeek of MonthOfYear, every Interval years.</summary>
        YearlyNth,
    }

    /// <summary>How a series ends.</summary>
    public enum RecurrenceEndKind_t : byte
    {
        Never,
        /// <summary>After OccurrenceCount occurrences.</summary>
        AfterCount,
        /// <summary>With the last occurrence on or before EndDate.</summary>
        ByDate,
    }

    /// <summary>The calendar in which the months and years of a series are counted.</summary>
    public enum CalendarType_t : byte
    {
        Gregorian,
        Hebrew,
        Hijri,
        UmAlQura,
    }
}
