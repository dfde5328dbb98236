/*
 * Orders AUPAppointment objects for non-generic sorts. Appointments whose end is DateTime.MaxValue
 * sort after all bounded ones. Within either group, later starts come first. Bounded appointments
 * with equal starts are then ordered by later end first, and both groups then by ascending
 * priority and finally by earlier modification date first.
 */
using System;
using System.Collections;

namespace CALBEREL.Atlas.UserPresence
{
    internal class SortAppointments : IComparer
    {
        /// <summary>
        /// Both arguments are cast directly, so anything other than an AUPAppointment throws
        /// InvalidCastException. Example: bounded appointments starting at 9:00 and 10:00 compare
        /// to -1 on start; negating that gives 1, so the 10:00 one sorts first.
        /// </summary>
        public int Compare(object x, object y)
        {
            int difference;
            AUPAppointment ax = (AUPAppointment)x;
            AUPAppointment ay = (AUPAppointment)y;

            /*
             * switch, because of endless appointments. Without this sorting algorithm
             * will produce invalid results with endless vs. NON-endless appointments.
             */
            if (ax.ValidityPeriod.EndTime == DateTime.MaxValue &&
                ay.ValidityPeriod.EndTime == DateTime.MaxValue)
            {
                difference = ax.ValidityPeriod.StartTime.CompareTo(ay.ValidityPeriod.StartTime);

                if (difference != 0)
                {
                    return -difference;
                }

                // Priority is not negated, so lower values come first.
                difference = ax.Priority.CompareTo(ay.Priority);

                if (difference != 0)
                {
                    return difference;
                }

                return ax.ModificationDateUTC.CompareTo(ay.ModificationDateUTC);
            }
            // A bounded appointment always precedes an endless one, whatever their start times.
            if (ax.ValidityPeriod.EndTime == DateTime.MaxValue)
            {
                return 1;
            }
            if (ay.ValidityPeriod.EndTime == DateTime.MaxValue)
            {
                return -1;
            }
            
            difference = ax.ValidityPeriod.StartTime.CompareTo(ay.ValidityPeriod.StartTime);

            if (difference != 0)
            {
                return -difference;
            }

            difference = ax.ValidityPeriod.EndTime.CompareTo(ay.ValidityPeriod.EndTime);

            if (difference != 0)
            {
                return -difference;
            }

            difference = ax.Priority.CompareTo(ay.Priority);

            if (difference != 0)
            {
                return difference;
            }

            return ax.ModificationDateUTC.CompareTo(ay.ModificationDateUTC);
        }
    }
}
