using System;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>J21-J22: the contracts that clients and other servers connect to.</summary>
    public class ClientContractTests
    {
        private sealed class Callback : IAUPClientCallbackContract
        {
            public int StatusChanges;
            public void OnStatusChanged() => StatusChanges++;
            public void OnConfigChanged() { }
        }

        private static ATSecurityAccessToken SystemToken => StartedModule.AsSystem(() => ATAuthenticationServices.SecurityAccessToken);

        [Fact]
        public void AnAttachedClientHearsOfStatusChangesAndKeepsItsOwnAwayAppointment()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            var callback = new Callback();
            using var client = ATConnectionHost.Connect<IAUPClientContract, IAUPClientCallbackContract>(ATSecurityAccessToken.CreateUserToken(user), callback, "PC1");
            client.Interface.Attach(null, true, false);
            IAUPUserPresence presence = module.Presence(user);

            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));
            Assert.True(StartedModule.WaitUntil(() => callback.StatusChanges > 0));

            using var host = ATConnectionHost.Connect<IAUPClientContract>(SystemToken, "PC2");
            host.Interface.Attach(user, false, false);
            // the client's away appointment is addressed by the handle the client got for it
            ATGuid away = host.Interface.AddWellknownAppointment(module.Services.StdAwayStatusGuid, AUPPeriod.NewPeriodUnlimited, AUPAddAppointmentFlags.None, true);
            Assert.Equal(module.Services.StdAwayStatusGuid, host.Interface.GetAppointment(away).StatusGuid);
            Assert.Contains(host.Interface.GetAppointments().Cast<AUPAppointment>(), a => a.StatusGuid == module.Services.StdAwayStatusGuid);

            host.Interface.DeleteAppointment(away);
            Assert.Null(host.Interface.GetAppointment(away));
        }

        [Fact]
        public void TheUserServiceContractWorksOnTheUserEachCallNames()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            module.Presence(user);
            using var service = ATConnectionHost.Connect<IAUPUserServiceContract>(SystemToken);

            ATGuid guid = service.Interface.AddWellknownAppointment(user, module.Services.StdBookedStatusGuid,
                new AUPPeriod(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None, false);

            Assert.Equal(module.Services.StdBookedStatusGuid, service.Interface.GetCurrentAppointment(user).StatusGuid);
            Assert.Contains(service.Interface.GetAppointments(user).Cast<AUPAppointment>(), a => a.AppointmentGuid == guid);
            service.Interface.DeleteAppointment(user, guid);
            Assert.Null(service.Interface.GetAppointment(user, guid));
        }
    }
}
