/*
 * Shows how the module's licence check treats callers: calls in a user's context are refused with
 * AUPAccessDeniedNoLicenseException, and calls in the system context pass. The second test
 * confirms that a refused away request from a client is not stored and does not show up after a
 * later status change.
 */
using System;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The licence server stand-in refuses every licence; only the host's system calls pass the module's check.</summary>
    public class LicenseTests
    {
        [Fact]
        public void AUserIsRefusedAndTheSystemPasses()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1));

            // The same appointment object is refused as the user and then accepted as system with
            // a non-empty guid.
            Assert.Throws<AUPAccessDeniedNoLicenseException>(() => StartedModule.AsUser(user, () => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None)));
            // Called directly with false, the check returns false for the user instead of
            // throwing.
            Assert.False(StartedModule.AsUser(user, () => ((AUPUserPresence)presence).LicenseCheck(false)));
            Assert.NotEqual(ATGuid.Empty, StartedModule.AsSystem(() => presence.AddAppointment(meeting, AUPAddAppointmentFlags.None)));
        }

        [Fact]
        public void AUsersAwayFromItsClientIsRefusedAndNotAddedLaterByAnotherCaller()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            var callback = new StatusCallback();
            using var client = ATConnectionHost.Connect<IAUPClientContract, IAUPClientCallbackContract>(ATSecurityAccessToken.CreateUserToken(user), callback, "PC1");
            client.Interface.Attach(null, true, false);
            // the status events of the user's start have passed
            Thread.Sleep(500);

            // The away request over the user's own connection is refused, and nothing is stored.
            Assert.Throws<AUPAccessDeniedNoLicenseException>(() => client.Interface.AddWellknownAppointment(module.Services.StdAwayStatusGuid, AUPPeriod.NewPeriodUnlimited, AUPAddAppointmentFlags.None, true));
            Assert.Equal(0, TestDatabase.Appointments(user, module.Services.StdAwayStatusGuid));

            // the host changes the user's status; the client hears of it and has no away to add again
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));
            Assert.True(StartedModule.WaitUntil(() => callback.StatusChanges > 0));
            // Waits a little longer after the callback, so any delayed re-adding would already be
            // in the table.
            Thread.Sleep(500);
            Assert.Equal(0, TestDatabase.Appointments(user, module.Services.StdAwayStatusGuid));
        }
    }
}
