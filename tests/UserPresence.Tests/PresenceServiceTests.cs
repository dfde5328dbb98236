using System;
using System.Collections;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>J6-J10: the service-wide object "AUPUserPresenceServices".</summary>
    public class PresenceServiceTests
    {
        [Fact]
        public void StatusDefinitionsAreSavedListedInOrderAndDeleted()
        {
            using var module = new StartedModule();
            IAUPUserPresenceServices services = module.Services;
            Assert.Equal(new ATGuid("90BEA38B-A1A5-493A-B086-E50A0F27A9AF"), services.StdHolidayStatusGuid);
            Assert.Equal(new ATGuid("9086d1b7-a971-4ff5-bece-7ee220809ca7"), services.StdSignedOnStatusGuid);

            ATGuid guid = ATGuid.NewGuid();
            services.SaveAppointmentStatus(new AUPAppointmentStatus(guid, true, true, 9, AUPStatusFlags.None,
                new Hashtable { ["default"] = "Training", ["de"] = "Schulung" }, AUPStatusDurations.None, 0, false));

            Assert.Equal("Schulung", services.GetAppointmentStatus(guid).GetName("de"));
            Assert.Equal(guid, services.AppointmentStatusList.Cast<AUPAppointmentStatus>().First().StatusGuid);
            Assert.Contains("de=Schulung\n", (string)TestDatabase.Scalar("SELECT statusNames FROM AppointmentStatusList WHERE statusGuid = @p0", guid));

            services.DeleteAppointmentStatus(guid);
            Assert.Null(services.GetAppointmentStatus(guid));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentStatusList WHERE statusGuid = @p0", guid));
        }

        [Fact]
        public void AUserHasAPresenceObjectButAnAdminAndAnUnknownUserHaveNone()
        {
            using var module = new StartedModule();
            ATGuid admin = module.Host.UserManager.UserAdd("Ada", "Admin", "ada", a_isAdmin: true);

            ATGuid user = module.AddUser();

            Assert.Equal(user, module.Presence(user).UserGuid);
            Assert.Equal(6, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE ownerGuid = @p0", user));
            Assert.Equal(module.Services.StdSignedOffStatusGuid.ToString(), TestDatabase.Scalar("SELECT statusGuid FROM Appointments WHERE ownerGuid = @p0", user));
            Assert.Null(module.Presence(admin));
            Assert.Null(module.Presence(ATGuid.NewGuid()));
        }

        [Fact]
        public void AnAbsentUserIsBackWhenTheChainOfAbsencesEnds()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            DateTime now = DateTime.UtcNow;
            DateTime holidayEnd = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddHours(2);
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdHolidayStatusGuid, now.AddMinutes(-5), holidayEnd.AddHours(-1)), AUPAddAppointmentFlags.None));
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, holidayEnd.AddHours(-1), holidayEnd), AUPAddAppointmentFlags.None));

            var filter = new ATStringCollection { module.Services.StdHolidayStatusGuid.ToString() };
            Assert.True(StartedModule.AsSystem(() => module.Services.CheckUserStatusAndGetDateTimeBack(user, filter, now, out DateTime back, out _, out _) && back == holidayEnd));
            Assert.False(StartedModule.AsSystem(() => module.Services.CheckUserStatusAndGetDateTimeBack(user, filter, now.AddMinutes(-2), out _, out _, out _)));
        }

        [Fact]
        public void AgentLoginAndLogoutAreConfiguredOnTheDefaultProfiles()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            module.Host.ClientConfig.SetSetting("CTI.AutoLogin", "true", user);
            module.Host.ClientConfig.SetSetting("CTI.AutoLogoff", "true", user);

            Assert.True(module.Services.AutoConfigProfileAgentData(user, "CTI", "4711", "1234"));

            IAUPUserPresence presence = module.Presence(user);
            var onState = (AUPAgentState)StartedModule.AsSystem(() => presence.GetDefaultAppointmentPattern(module.Services.StdSignedOnStatusGuid)).GetData("AgentState");
            var offState = (AUPAgentState)StartedModule.AsSystem(() => presence.GetDefaultAppointmentPattern(module.Services.StdSignedOffStatusGuid)).GetData("AgentState");
            Assert.Equal((AUPAgentStateAction.Login, "4711"), (onState.AgentStateAction, onState.AgentID));
            Assert.Equal(AUPAgentStateAction.Logoff, offState.AgentStateAction);
            Assert.Equal("B1login;4711;1234", TestDatabase.Scalar("SELECT agentState FROM AppointmentPatterns WHERE ownerGuid = @p0 AND statusGuid = @p1", user, module.Services.StdSignedOnStatusGuid));
        }

        [Fact]
        public void ChangeEventsReachARegisteredHandler()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuidCollection changed = null;
            AUPOnAppointmentStatusChangedEventHandler handler = a_users => changed = a_users;
            var events = (IntEvents)module.Services;
            events.RegisterEvent(handler);
            events.KeepAlive();

            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));

            Assert.True(StartedModule.WaitUntil(() => changed != null && changed.Contains(user)));
            events.UnregisterEvent(handler);
        }
    }
}
