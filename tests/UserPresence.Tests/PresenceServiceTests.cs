/*
 * Tests the service-wide presence object through a freshly started module in each test. The areas
 * covered are status definitions and their order, which users get a presence object, back times
 * over chained absences, agent login settings written into default profiles, and delivery of
 * status-change events. Each test owns a StartedModule in a using block, so the module is disposed
 * when the test ends. Calls that need rights run through StartedModule.AsSystem. Results are
 * checked both through the service and in the database with TestDatabase.Scalar. Event delivery
 * runs on other threads, so those checks poll with StartedModule.WaitUntil.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The service-wide object "AUPUserPresenceServices".</summary>
    public class PresenceServiceTests
    {
        [Fact]
        public void StatusDefinitionsAreSavedChangedListedByTheirIndexAndDeleted()
        {
            using var module = new StartedModule();
            IAUPUserPresenceServices services = module.Services;
            ATGuid guid = ATGuid.NewGuid();
            // Builds two versions of one status definition sharing the same guid, so the second
            // save changes the existing row instead of adding one. The versions differ only in
            // icon, order index and German name; the names table is keyed by language code plus a
            // "default" entry.
            AUPAppointmentStatus Status(byte a_icon, int a_index, string a_german) => new AUPAppointmentStatus(guid, true, true, a_icon, AUPStatusFlags.None,
                new Hashtable { ["default"] = "Training", ["de"] = a_german }, AUPStatusDurations.None, a_index, false);

            // Order index 20 puts the new status behind the standard ones, which is why Last()
            // finds it.
            services.SaveAppointmentStatus(Status(9, 20, "Schulung"));
            Assert.Equal(guid, services.AppointmentStatusList.Cast<AUPAppointmentStatus>().Last().StatusGuid);

            // Index 0 moves the same guid to the front of the list, and icon 12 and the name
            // "Kurs" replace the old values. The three database reads that follow check the stored
            // row, not only the service's own list.
            services.SaveAppointmentStatus(Status(12, 0, "Kurs"));
            Assert.Equal("Kurs", services.GetAppointmentStatus(guid).GetName("de"));
            Assert.Equal(guid, services.AppointmentStatusList.Cast<AUPAppointmentStatus>().First().StatusGuid);
            // The stored names text contains the German entry as a "de=Kurs" line ending in a
            // newline.
            Assert.Contains("de=Kurs\n", (string)TestDatabase.Scalar("SELECT statusNames FROM AppointmentStatusList WHERE statusGuid = @p0", guid));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT orderIndex FROM AppointmentStatusList WHERE statusGuid = @p0", guid));
            // Convert.ToInt32 accepts whatever integer type the provider returns for the icon
            // column, whereas the other reads cast straight to int.
            Assert.Equal(12, Convert.ToInt32(TestDatabase.Scalar("SELECT statusIconID FROM AppointmentStatusList WHERE statusGuid = @p0", guid)));

            // Deleting must clear both the service's definition, which then reads as null, and the
            // database row.
            services.DeleteAppointmentStatus(guid);
            Assert.Null(services.GetAppointmentStatus(guid));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentStatusList WHERE statusGuid = @p0", guid));
        }

        [Fact]
        public void AUserHasAPresenceObjectButAnAdminAndAnUnknownUserHaveNone()
        {
            using var module = new StartedModule();
            // An administrator is created directly through the host's user manager; it exists only
            // to show that admins get no presence object.
            ATGuid admin = module.Host.UserManager.UserAdd("Ada", "Admin", "ada", a_isAdmin: true);

            ATGuid user = module.AddUser();

            Assert.Equal(user, module.Presence(user).UserGuid);
            // A new user's presence starts with six profile rows and a single appointment in the
            // standard signed-off status.
            Assert.Equal(6, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE ownerGuid = @p0", user));
            Assert.Equal(module.Services.StdSignedOffStatusGuid.ToString(), TestDatabase.Scalar("SELECT statusGuid FROM Appointments WHERE ownerGuid = @p0", user));
            Assert.Null(module.Presence(admin));
            // A guid that belongs to no user also yields null rather than an exception.
            Assert.Null(module.Presence(ATGuid.NewGuid()));
        }

        [Fact]
        public void AnAbsentUsersBackTimesFollowTheChainOfAbsences()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            DateTime now = DateTime.UtcNow;
            // End is now cut to the whole minute plus three hours, so that all periods meet
            // exactly. For example, now 10:17:42 gives end 13:17:00, holidays 10:12:42 to 11:17:00
            // and 11:17:00 to 12:17:00, and the meeting 12:17:00 to 13:17:00.
            DateTime end = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddHours(3);
            ATGuid holiday = module.Services.StdHolidayStatusGuid;
            // two holidays one after the other, then a meeting
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, holiday, now.AddMinutes(-5), end.AddHours(-2)), AUPAddAppointmentFlags.None));
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, holiday, end.AddHours(-2), end.AddHours(-1)), AUPAddAppointmentFlags.None));
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, end.AddHours(-1), end), AUPAddAppointmentFlags.None));

            // The filter names only the holiday status, so the concatenated back time follows the
            // two holidays and stops before the meeting.
            var filter = new ATStringCollection { holiday.ToString() };
            DateTime back = default, backFirst = default, backConcat = default;
            Assert.True(StartedModule.AsSystem(() => module.Services.CheckUserStatusAndGetDateTimeBack(user, filter, now, out back, out backFirst, out backConcat)));
            // any absence chained, the first holiday alone, the holidays chained
            Assert.Equal((end, end.AddHours(-2), end.AddHours(-1)), (back, backFirst, backConcat));
            // Asking at two minutes before now gives false, although the first holiday already
            // covers that moment.
            Assert.False(StartedModule.AsSystem(() => module.Services.CheckUserStatusAndGetDateTimeBack(user, filter, now.AddMinutes(-2), out _, out _, out _)));
        }

        [Fact]
        public void AgentLoginAndLogoutAreConfiguredOnTheDefaultProfiles()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            // Both CTI auto settings are switched on for this user, which makes the configuration
            // write a login into the signed-on profile and a logoff into the signed-off profile.
            module.Host.ClientConfig.SetSetting("CTI.AutoLogin", "true", user);
            module.Host.ClientConfig.SetSetting("CTI.AutoLogoff", "true", user);

            // With type "CTI" the agent id 4711 and PIN 1234 go into the signed-on profile's agent
            // state.
            Assert.True(module.Services.AutoConfigProfileAgentData(user, "CTI", "4711", "1234"));

            IAUPUserPresence presence = module.Presence(user);
            // The profiles are read as the system, and the agent state is the profile data stored
            // under the key "AgentState".
            var onState = (AUPAgentState)StartedModule.AsSystem(() => presence.GetDefaultAppointmentPattern(module.Services.StdSignedOnStatusGuid)).GetData("AgentState");
            var offState = (AUPAgentState)StartedModule.AsSystem(() => presence.GetDefaultAppointmentPattern(module.Services.StdSignedOffStatusGuid)).GetData("AgentState");
            Assert.Equal((AUPAgentStateAction.Login, "4711"), (onState.AgentStateAction, onState.AgentID));
            Assert.Equal(AUPAgentStateAction.Logoff, offState.AgentStateAction);
            // The stored column holds the action, id and PIN joined by semicolons behind a "B1"
            // prefix.
            Assert.Equal("B1login;4711;1234", TestDatabase.Scalar("SELECT agentState FROM AppointmentPatterns WHERE ownerGuid = @p0 AND statusGuid = @p1", user, module.Services.StdSignedOnStatusGuid));

            // call-centre agents log in without id and PIN
            module.Host.ClientConfig.SetSetting("TeamDesk.AutoLogin", "true", user);
            // With type "CallCenter" the TeamDesk.AutoLogin setting applies, and the stored login
            // keeps its id and PIN fields empty even though 4711 and 1234 are passed.
            Assert.True(module.Services.AutoConfigProfileAgentData(user, "CallCenter", "4711", "1234"));
            Assert.Equal("B1login;;", TestDatabase.Scalar("SELECT agentState FROM AppointmentPatterns WHERE ownerGuid = @p0 AND statusGuid = @p1", user, module.Services.StdSignedOnStatusGuid));
        }

        [Fact]
        public void ChangeEventsReachTheRegisteredHandlersUntilTheyAreUnregisteredOrFailRemotely()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            // Handlers run on other threads, so every counter is changed only through Interlocked.
            int unregistered = 0, remote = 0, kept = 0, subscribed = 0;
            AUPOnAppointmentStatusChangedEventHandler toUnregister = a_users => Interlocked.Increment(ref unregistered);
            // Throwing RemotingException makes the service drop this handler after its first call;
            // remote stays at 1 after the second change.
            AUPOnAppointmentStatusChangedEventHandler failing = a_users => { Interlocked.Increment(ref remote); throw new RemotingException(); };
            // Handlers are registered through the service object's IntEvents side.
            var events = (IntEvents)module.Services;
            // called in this order, so the last handler's call shows that the others had theirs
            events.RegisterEvent(toUnregister);
            events.RegisterEvent(failing);
            events.RegisterEvent(new AUPOnAppointmentStatusChangedEventHandler(a_users => { if (a_users.Contains(user)) Interlocked.Increment(ref kept); }));
            // a caller of the service object attaches to its event
            module.Services.OnAppointmentStatusChanged += a_users => Interlocked.Increment(ref subscribed);
            // Each call adds a one-hour booked appointment a_hours ahead, and every add raises one
            // status-changed event.
            void Change(int a_hours) => StartedModule.AsSystem(() => presence.AddAppointment(
                module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddHours(a_hours), DateTime.UtcNow.AddHours(a_hours + 1)), AUPAddAppointmentFlags.None));

            Change(3);
            Assert.True(StartedModule.WaitUntil(() => kept > 0 && subscribed > 0));
            // The pause lets handler calls still under way finish before the counters are
            // snapshotted, so the checks after the second change compare against settled values.
            Thread.Sleep(500);
            int before = kept, unregisteredBefore = unregistered;
            Assert.Equal(1, remote);
            // Only toUnregister is removed here; the failing handler has already been dropped by
            // the service.
            events.UnregisterEvent(toUnregister);

            Change(1);
            Assert.True(StartedModule.WaitUntil(() => kept > before));
            // After the second change, the unregistered handler's count has not moved and the
            // failing handler was not called again.
            Assert.Equal((unregisteredBefore, 1), (unregistered, remote));
        }
    }
}
