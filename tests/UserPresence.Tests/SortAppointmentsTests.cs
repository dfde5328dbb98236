/*
 * Checks the order SortAppointments gives to an ArrayList of appointments. Bounded appointments
 * come before endless ones, and later starts come before earlier ones. At equal starts the later
 * end comes first, and at equal periods Default priority comes before User.
 */
using System;
using System.Collections;
using System.Linq;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    public class SortAppointmentsTests
    {
        /// <summary>
        /// All appointments fall on one fixed day. A null end hour gives an end of
        /// DateTime.MaxValue, which is what makes an appointment endless here.
        /// </summary>
        private static AUPAppointment Appointment(string a_name, int a_startHour, int? a_endHour, AUPAppointmentPriority a_priority = AUPAppointmentPriority.Default)
        {
            DateTime day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
            var pattern = new AUPAppointmentPattern { Name = a_name };
            return new AUPAppointment(pattern, new AUPPeriod(day.AddHours(a_startHour), a_endHour.HasValue ? day.AddHours(a_endHour.Value) : DateTime.MaxValue))
            {
                Priority = a_priority,
            };
        }

        [Fact]
        public void EndlessAppointmentsComeLastAndLaterStartsFirst()
        {
            var appointments = new ArrayList
            {
                Appointment("endless early", 1, null),
                Appointment("bounded early", 8, 9),
                Appointment("endless late", 5, null),
                Appointment("bounded late short", 10, 11),
                Appointment("bounded late long", 10, 12),
                Appointment("bounded late long user", 10, 12, AUPAppointmentPriority.User),
            };

            // The comparer is used on a plain ArrayList, so it compares untyped appointment
            // objects.
            appointments.Sort(new SortAppointments());

            Assert.Equal(
                new[] { "bounded late long", "bounded late long user", "bounded late short", "bounded early", "endless late", "endless early" },
                appointments.Cast<AUPAppointment>().Select(a => a.PatternName));
        }
    }
}
