/*
 * Drives the client, callback and user service contracts over real connections to a started
 * module. A client connected with a user token attaches to its own user and counts status
 * callbacks. A connection with the system token attaches to a named user and adds the well-known
 * away appointment for it. The first test follows that away appointment through deletion and
 * disconnect, and through a connection re-attaching to another user. The second calls each user
 * service method with an explicit user guid.
 */
using System;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The contracts that clients and other servers connect to.</summary>
    public class ClientContractTests
    {
        /// <summary>
        /// Read inside AsSystem, so it yields the system context's token whatever context the test
        /// runs in.
        /// </summary>
        private static ATSecurityAccessToken SystemToken => StartedModule.AsSystem(() => ATAuthenticationServices.SecurityAccessToken);

        [Fact]
        public void AnAttachedClientHearsOfStatusChangesAndKeepsItsOwnAwayAppointment()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            var callback = new StatusCallback();
            // Connection PC1 uses the user's own token and a callback that counts status changes.
            using var client = ATConnectionHost.Connect<IAUPClientContract, IAUPClientCallbackContract>(ATSecurityAccessToken.CreateUserToken(user), callback, "PC1");
            client.Interface.Attach(null, true, false);
            IAUPUserPresence presence = module.Presence(user);

            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));
            // The booked appointment added as system must reach the attached client as a status
            // change.
            Assert.True(StartedModule.WaitUntil(() => callback.StatusChanges > 0));

            var host = ATConnectionHost.Connect<IAUPClientContract>(SystemToken, "PC2");
            host.Interface.Attach(user, false, false);
            // the client's away appointment is addressed by the handle the client got for it
            ATGuid away = host.Interface.AddWellknownAppointment(module.Services.StdAwayStatusGuid, AUPPeriod.NewPeriodUnlimited, AUPAddAppointmentFlags.None, true);
            // The away appointment is stored exactly once for the user.
            Assert.Equal(1, TestDatabase.Appointments(user, module.Services.StdAwayStatusGuid));

            // deleting it releases it to lapse with its keep-alive's time: the client's disconnect no longer removes it
            host.Interface.DeleteAppointment(away);
            host.Dispose();
            // Gives the disconnect a second to be processed before the row is counted again.
            Thread.Sleep(1000);
            Assert.Equal(1, TestDatabase.Appointments(user, module.Services.StdAwayStatusGuid));

            // a client that set a user away and attaches to another user takes no away entry along
            ATGuid other = module.AddUser("Bert");
            var otherCallback = new StatusCallback();
            using var mover = ATConnectionHost.Connect<IAUPClientContract, IAUPClientCallbackContract>(SystemToken, otherCallback, "PC3");
            mover.Interface.Attach(user, false, false);
            mover.Interface.AddWellknownAppointment(module.Services.StdAwayStatusGuid, AUPPeriod.NewPeriodUnlimited, AUPAddAppointmentFlags.None, true);
            // Re-attaching moves the same connection from user to other, this time with callbacks.
            mover.Interface.Attach(other, true, false);
            StartedModule.AsSystem(() => module.Presence(other).AddAppointment(module.Appointment(other, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));
            Assert.True(StartedModule.WaitUntil(() => otherCallback.StatusChanges > 0));
            // An extra second after the status change, other still has no away appointment.
            Thread.Sleep(1000);
            Assert.Equal(0, TestDatabase.Appointments(other, module.Services.StdAwayStatusGuid));
        }

        [Fact]
        public void TheUserServiceContractWorksOnTheUserEachCallNames()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            module.Presence(user);
            using var service = ATConnectionHost.Connect<IAUPUserServiceContract>(SystemToken);

            // The period began a minute ago, so the booked appointment is current at once.
            ATGuid guid = service.Interface.AddWellknownAppointment(user, module.Services.StdBookedStatusGuid,
                new AUPPeriod(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None, false);

            Assert.Equal(module.Services.StdBookedStatusGuid, service.Interface.GetCurrentAppointment(user).StatusGuid);
            Assert.Contains(service.Interface.GetAppointments(user).Cast<AUPAppointment>(), a => a.AppointmentGuid == guid);
            service.Interface.DeleteAppointment(user, guid);
            // After deletion, a lookup by its guid returns null.
            Assert.Null(service.Interface.GetAppointment(user, guid));
        }
    }
}
