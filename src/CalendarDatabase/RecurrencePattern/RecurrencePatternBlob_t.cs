using System;
using System.IO;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern
{
    /// <summary>Days of the week a series falls on.</summary>
    [Flags]
    public enum RecurrenceDays_t : byte
    {
        None = 0,
        Sunday = 1 << DayOfWeek.Sunday,
        Monday = 1 << DayOfWeek.Monday,
        Tuesday = 1 << DayOfWeek.Tuesday,
        Wednesday = 1 << DayOfWeek.Wednesday,
        Thursday = 1 << DayOfWeek.Thursday,
        Friday = 1 << DayOfWeek.Friday,
        Saturday = 1 << DayOfWeek.Saturday,
    }

    /// <summary>
    /// The recurrence rule of a calendar series, stored in the definition's RecurrencePattern column as the
    /// 25 bytes of <see cref="ToBytes"/> (little endian):
    /// 0 format version (1) | 1 RecurrenceType | 2 RecurrenceEndKind | 3 CalendarType | 4 DaysOfWeek |
    /// 5 FirstDayOfWeek | 6 DayOfMonth | 7 WeekOfMonth | 8 MonthOfYear | 9-12 Interval (Int32) |
    /// 13-16 OccurrenceCount (Int32) | 17-24 EndDate (ticks, Int64).
    /// The series starts with the appointment's start date; the time of day and duration are the appointment's.
    /// </summary>
    [Serializable]
    public struct RecurrencePatternBlob_t
    {
        private const byte FORMAT_VERSION = 1;
        private const int BLOB_LENGTH = 25;

        public RecurrenceType_t RecurrenceType { get; set; }
        /// <summary>Every how many days, weeks, months or years; values below 1 count as 1.</summary>
        public int Interval { get; set; }
        /// <summary>Weekly: the days of the week; the *Nth types: the days counted. None means the start's day.</summary>
        public RecurrenceDays_t DaysOfWeek { get; set; }
        /// <summary>Monthly, Yearly: the day (past the month's end: its last day). 0 means the start's day.</summary>
        public int DayOfMonth { get; set; }
        /// <summary>The *Nth types: which of the matching days of the month, 1 to 4; 5 means the last.</summary>
        public int WeekOfMonth { get; set; }
        /// <summary>Yearly, YearlyNth: the month in the pattern's calendar. 0 means the start's month.</summary>
        public int MonthOfYear { get; set; }
        /// <summary>Weekly: the day on which a week begins, for counting every Interval-th week.</summary>
        public DayOfWeek FirstDayOfWeek { get; set; }
        public RecurrenceEndKind_t RecurrenceEndKind { get; set; }
        /// <summary>AfterCount: the number of occurrences.</summary>
        public int OccurrenceCount { get; set; }
        /// <summary>ByDate: the last day an occurrence may fall on.</summary>
        public DateTime EndDate { get; set; }
        public CalendarType_t CalendarType { get; set; }

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream(BLOB_LENGTH))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(FORMAT_VERSION);
                writer.Write((byte)RecurrenceType);
                writer.Write((byte)RecurrenceEndKind);
                writer.Write((byte)CalendarType);
                writer.Write((byte)DaysOfWeek);
                writer.Write((byte)FirstDayOfWeek);
                writer.Write((byte)DayOfMonth);
                writer.Write((byte)WeekOfMonth);
                writer.Write((byte)MonthOfYear);
                writer.Write(Interval);
                writer.Write(OccurrenceCount);
                writer.Write(EndDate.Date.Ticks);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Reads the form written by <see cref="ToBytes"/>; anything else throws FormatException.</summary>
        public static RecurrencePatternBlob_t FromBytes(byte[] a_bytes)
        {
            if (a_bytes == null)
                throw new ArgumentNullException(nameof(a_bytes));
            if (a_bytes.Length != BLOB_LENGTH || a_bytes[0] != FORMAT_VERSION)
                throw new FormatException($"Not a recurrence pattern (version {FORMAT_VERSION}, {BLOB_LENGTH} bytes): {a_bytes.Length} bytes");

            using (BinaryReader reader = new BinaryReader(new MemoryStream(a_bytes, 1, BLOB_LENGTH - 1)))
            {
                return new RecurrencePatternBlob_t
                {
                    RecurrenceType = (RecurrenceType_t)reader.ReadByte(),
                    RecurrenceEndKind = (RecurrenceEndKind_t)reader.ReadByte(),
                    CalendarType = (CalendarType_t)reader.ReadByte(),
                    DaysOfWeek = (RecurrenceDays_t)reader.ReadByte(),
                    FirstDayOfWeek = (DayOfWeek)reader.ReadByte(),
                    DayOfMonth = reader.ReadByte(),
                    WeekOfMonth = reader.ReadByte(),
                    MonthOfYear = reader.ReadByte(),
                    Interval = reader.ReadInt32(),
                    OccurrenceCount = reader.ReadInt32(),
                    EndDate = new DateTime(reader.ReadInt64()),
                };
            }
        }
    }
}
