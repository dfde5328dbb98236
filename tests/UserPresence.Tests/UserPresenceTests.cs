/*
 * Tests one user's presence object as the host's system calls reach it. The areas covered are
 * appointments, conference series, which appointment is current and next, status info filtered by
 * the caller's rights, appointment data, profiles, the user configuration and its read-only
 * groups, caps and rights, the compare-and-set presence info, and clean-up after a client
 * disconnects. Each test starts its own module, adds users, and calls the presence as the system
 * or as a given user through StartedModule.AsSystem and AsUser. Database counts come from the Rows
 * helper or TestDatabase.Scalar. Timers and clean-up run asynchronously, so those checks poll with
 * WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>A user's presence object, as the host's system calls reach it.</summary>
    public class UserPresenceTests
    {
        /// <summary>
        /// Now is read anew at each use, so two uses on one line can differ slightly.
        /// </summary>
        private static DateTime Now => DateTime.UtcNow;

        private static int Rows(string a_where, params object[] a_values) => (int)TestDatabase.Scalar("SELECT COUNT(*) FROM Appointments WHERE " + a_where, a_values);

        [Fact]
        public void AppointmentsAreModifiedReplacedAndDeleted()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            // The meeting lies one to two hours ahead, so it is stored but not current.
            ATGuid meeting = StartedModule.AsSystem(() => presence.AddAppointment(
                module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddHours(1), Now.AddHours(2)), AUPAddAppointmentFlags.None));

            AUPAppointment changed = StartedModule.AsSystem(() => presence.GetAppointment(meeting));
            // Only the end moves, by one hour; the start is kept.
            changed.ValidityPeriod = new AUPPeriod(changed.ValidityPeriod.StartTime, changed.ValidityPeriod.EndTime.AddHours(1));
            StartedModule.AsSystem(() => presence.UpdateAppointment(changed));
            Assert.Equal(changed.ValidityPeriod.EndTime, StartedModule.AsSystem(() => presence.GetAppointment(meeting)).ValidityPeriod.EndTime);

            AUPAppointment holiday = module.Appointment(user, module.Services.StdHolidayStatusGuid, Now.AddDays(1), Now.AddDays(2));
            // A single call deletes the listed guids and adds the given appointments: the meeting
            // row goes and the holiday row appears.
            StartedModule.AsSystem(() => presence.UpdateAppointments(new List<ATGuid> { meeting }, new List<AUPAppointment> { holiday }));
            Assert.Equal(0, Rows("appointmentGuid = @p0", meeting));
            Assert.Equal(1, Rows("appointmentGuid = @p0", holiday.AppointmentGuid));

            StartedModule.AsSystem(() => presence.DeleteAppointment(holiday.AppointmentGuid));
            Assert.Equal(0, Rows("appointmentGuid = @p0", holiday.AppointmentGuid));
        }

        [Fact]
        public void AConferenceSeriesOfTheUserIsScheduledAtTheConferenceServerAndRemovedWithItsAppointments()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid conference = ATGuid.NewGuid();
            // Start is the current hour cut to whole hours, one day ahead; for example, 14:37
            // today gives 14:00 tomorrow.
            DateTime start = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0, DateTimeKind.Utc).AddDays(1);
            // Three one-hour occurrences on consecutive days, each carrying the same conference
            // guid.
            List<AUPAppointment> series = new[] { 0, 1, 2 }.Select(a_day =>
            {
                AUPAppointment meeting = module.Appointment(user, module.Services.StdBookedStatusGuid, start.AddDays(a_day), start.AddDays(a_day).AddHours(1));
                meeting.SetData(new AUPConference { Guid = conference, OwnerGuid = user });
                return meeting;
            }).ToList();

            // No deletions are passed, only the three additions.
            StartedModule.AsSystem(() => presence.UpdateAppointments(null, series));

            // the first occurrence, and the two that follow
            var scheduled = module.Host.Conferences.GetConference(conference, out SortedDictionary<DateTime, DateTime> further);
            Assert.Equal((start, start.AddHours(1)), (scheduled.StartTime, scheduled.ExpectedEndTime));
            // The later occurrences are keyed by their start times.
            Assert.Equal(new[] { start.AddDays(1), start.AddDays(2) }, further.Keys);

            // Removing all three appointments removes the conference asynchronously.
            StartedModule.AsSystem(() => presence.UpdateAppointments(series.Select(a => a.AppointmentGuid).ToList(), null));
            Assert.True(StartedModule.WaitUntil(() => module.Host.Conferences.GetConference(conference, out _) == null));
        }

        [Fact]
        public void TheNearestLaterAppointmentIsNextAndTheStatusChangesWhenItStartsAndEnds()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid busy = module.Services.StdBookedStatusGuid;
            // The first appointment starts in four seconds and lasts two.
            DateTime start = Now.AddSeconds(4);
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, busy, start, start.AddSeconds(2)), AUPAddAppointmentFlags.None));

            // whatever order the presence keeps them in, each later appointment leaves the nearest one next
            foreach (int hours in new[] { 20, 40, 60, 80 })
            {
                StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, busy, Now.AddHours(hours), Now.AddHours(hours + 1)), AUPAddAppointmentFlags.None));
                var next = StartedModule.AsSystem(() => presence.GetNextAppointmentInfo("en"));
                // The start time is compared with a tolerance of one second.
                Assert.Equal(start, ((AUPPeriod)next.Info["APPOINTMENT_PERIOD"]).StartTime, TimeSpan.FromSeconds(1));
            }
            // Before the four seconds have passed, the current appointment is the signed-off one.
            Assert.Equal(module.Services.StdSignedOffStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);
            // The status turns busy when the appointment starts and returns to signed off after it
            // ends.
            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid == busy));
            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid == module.Services.StdSignedOffStatusGuid));
        }

        [Fact]
        public void StatusInfoShowsTheStatusAndABlockedContactSeesOnlyTheBlockedText()
        {
            using var module = new StartedModule();
            ATGuid group = module.AddGroupWithTemplate(out _);
            ATGuid user = module.AddUser("Anna", group);
            ATGuid contact = module.AddUser("Bert", group);
            IAUPUserPresence presence = module.Presence(user);
            // These two rights are granted to the contact on the user.
            foreach (string right in new[] { "Appointment.ShowInfoPublicAllStatus", "Appointment.ShowInfoPublicTeamText" })
                ATDirectoryClassSecured.GrantRight(user, contact, right);
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddMinutes(-1), Now.AddHours(1)), AUPAddAppointmentFlags.None));

            // The info is read as the contact, so the contact's rights and relationship decide
            // what it holds.
            var info = StartedModule.AsUser(contact, () => presence.GetCurrentAppointmentInfo("en")).Info;
            Assert.Equal("Busy", info["STATUS_NAME"]);
            Assert.Equal("Meeting", info["APPOINTMENT_TEXT_TEAM"]);

            // Hiding the relationship replaces the team text with the blocked text and drops the
            // status name.
            module.Host.UserManager.RelationshipUserSetContactHidden(contact, user, true);
            info = StartedModule.AsUser(contact, () => presence.GetCurrentAppointmentInfo("en")).Info;
            Assert.Equal(ResX.Ids_BlockedText, info["APPOINTMENT_TEXT_TEAM"]);
            Assert.False(info.ContainsKey("STATUS_NAME"));
        }

        [Fact]
        public void DataOnTheCurrentAppointmentIsSetAndRead()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid guid = StartedModule.AsSystem(() => presence.AddAppointment(
                module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddMinutes(-1), Now.AddHours(1)), AUPAddAppointmentFlags.None));

            // The appointment started a minute ago, so it is current and takes the data.
            StartedModule.AsSystem(() => presence.SetCurrentAppointmentData(new AUPCompanyStatusText { Enabled = true, Value = "Back at 3" }));
            StartedModule.AsSystem(() => presence.SetCurrentAppointmentData(new AUPTeamStatusText { Enabled = true, Value = "Room 12" }));

            Assert.Equal("Back at 3", StartedModule.AsSystem(() => presence.GetCurrentAppointmentData("CompanyStatusText")).Value);
            Assert.Equal("Room 12", StartedModule.AsSystem(() => presence.GetCurrentAppointmentData("TeamStatusText")).Value);
            // The company text is stored in plain form behind the "B1" prefix.
            Assert.Equal("B1Back at 3", TestDatabase.Scalar("SELECT infoTextAll FROM Appointments WHERE appointmentGuid = @p0", guid));
            // the team text is stored encrypted behind its plain prefix
            string team = (string)TestDatabase.Scalar("SELECT infoTextTeam FROM Appointments WHERE appointmentGuid = @p0", guid);
            Assert.StartsWith("B1", team);
            Assert.DoesNotContain("Room 12", team);
        }

        [Fact]
        public void ProfilesAreAddedUpdatedMadeDefaultAndDeleted()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid pause = module.Services.StdPauseStatusGuid;
            var lunch = new AUPAppointmentPattern { Name = "Lunch", StatusGuid = pause };

            StartedModule.AsSystem(() => presence.AddAppointmentPattern(lunch));
            // A second profile with the same name and status throws ArgumentException.
            Assert.Throws<ArgumentException>(() => StartedModule.AsSystem(() => presence.AddAppointmentPattern(new AUPAppointmentPattern { Name = "Lunch", StatusGuid = pause })));
            AUPAppointmentPattern stored = StartedModule.AsSystem(() => presence.GetAppointmentPattern(lunch.AppointmentPatternGuid));
            stored.Name = "Long lunch";
            // The rename is stored only by UpdateAppointmentPattern, which the database read below
            // confirms.
            StartedModule.AsSystem(() => presence.UpdateAppointmentPattern(stored));
            StartedModule.AsSystem(() => presence.SetDefaultAppointmentPattern(pause, lunch.AppointmentPatternGuid));

            Assert.Equal("Long lunch", StartedModule.AsSystem(() => presence.GetDefaultAppointmentPattern(pause)).Name);
            Assert.Equal("Long lunch", TestDatabase.Scalar("SELECT patternName FROM AppointmentPatterns WHERE patternGuid = @p0", lunch.AppointmentPatternGuid));
            // The profile's guid appears in the order list stored for the user.
            Assert.Contains(lunch.AppointmentPatternGuid.ToString(), (string)TestDatabase.Scalar("SELECT GUIDs FROM AUPPatternsOrder WHERE creationUserGuid = @p0", user));

            // the default profile is used in the configuration and stays
            StartedModule.AsSystem(() => presence.DeleteAppointmentPattern(lunch.AppointmentPatternGuid));
            // The deletion leaves the profile in place because it is still the default.
            Assert.NotNull(StartedModule.AsSystem(() => presence.GetAppointmentPattern(lunch.AppointmentPatternGuid)));

            // ATGuid.Empty clears the default, after which the deletion removes the profile from
            // the presence and from the database.
            StartedModule.AsSystem(() => presence.SetDefaultAppointmentPattern(pause, ATGuid.Empty));
            StartedModule.AsSystem(() => presence.DeleteAppointmentPattern(lunch.AppointmentPatternGuid));
            Assert.Null(StartedModule.AsSystem(() => presence.GetAppointmentPattern(lunch.AppointmentPatternGuid)));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE patternGuid = @p0", lunch.AppointmentPatternGuid));
        }

        [Fact]
        public void TheConfigurationIsWrittenUnderTheDefaultTemplateButAReadOnlyGroupIsRefusedAndLeavesNothing()
        {
            using var module = new StartedModule();
            IAUPUserPresence presence = module.Presence(module.AddUser());

            // the default template makes Skype for Business, Teams and the microphone group read-only; what was read
            // is sent back with them
            AUPUserConfig config = StartedModule.AsSystem(() => presence.UserConfig);
            // 10 is the value given by the default template.
            Assert.Equal(10, config.AwayAutoMinutes);
            config.AwayAutoMinutes = 15;
            StartedModule.AsSystem(() => presence.UserConfig = config);
            Assert.Equal(15, StartedModule.AsSystem(() => presence.UserConfig).AwayAutoMinutes);

            config.AwayAutoMinutes = 20;
            // Changing a read-only setting makes the whole write fail, so 20 is not stored either
            // and 15 remains.
            config.SkypeForBusinessPresenceSyncOneWay = !config.SkypeForBusinessPresenceSyncOneWay;
            Assert.Throws<AUPAccessDeniedException>(() => StartedModule.AsSystem(() => presence.UserConfig = config));
            Assert.Equal(15, StartedModule.AsSystem(() => presence.UserConfig).AwayAutoMinutes);
        }

        [Fact]
        public void ForwardingCapsEndAtTheTelephonyRefusalAndRightsFollowTheCaller()
        {
            using var module = new StartedModule();
            ATGuid group = module.AddGroupWithTemplate(out _);
            ATGuid user = module.AddUser("Anna", group);
            ATGuid stranger = module.AddUser("Bert", group);
            IAUPUserPresence presence = module.Presence(user);

            // Caps are asked for the "CallForwarding" data type.
            var caps = StartedModule.AsSystem(() => presence.GetAppointmentDataCaps("CallForwarding")).Cast<string>().ToList();
            // the telephony server refuses the module (no telephony licence): no forwarding can be offered
            Assert.Empty(caps);
            // The user may create its own appointments, while another member of the same group
            // without rights may not.
            Assert.True(StartedModule.AsUser(user, () => presence.MayCreateAppointment));
            Assert.False(StartedModule.AsUser(stranger, () => presence.MayCreateAppointment));

            // A client connection with the stranger's token is attached to the user's presence.
            using var client = ATConnectionHost.Connect<IAUPClientContract>(ATSecurityAccessToken.CreateUserToken(stranger));
            client.Interface.Attach(user, false, false);
            Assert.Equal(AUPAccessRights.None, client.Interface.GetUserCaps().AccessRights);
            // deleting appointments does not allow deleting profiles
            ATDirectoryClassSecured.GrantRight(user, stranger, "Appointment.RightDelete");
            // The delete right gives exactly MayDeleteAppointment and no profile rights.
            Assert.Equal(AUPAccessRights.MayDeleteAppointment, client.Interface.GetUserCaps().AccessRights);
        }

        [Fact]
        public void PresenceInfoIsExchangedOnlyWhenItHoldsTheExpectedValueAndResetWhileTheUserIsNotLoggedOn()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            // The signed-on appointment is open-ended with an end of DateTime.MaxValue, so the
            // user stays logged on.
            ATGuid signedOn = StartedModule.AsSystem(() => presence.AddAppointment(
                module.Appointment(user, module.Services.StdSignedOnStatusGuid, Now.AddMinutes(-1), DateTime.MaxValue), AUPAddAppointmentFlags.None));

            // The value is set only when it equals the expected one, and the value from before the
            // call is returned. The trace is: "0" expected "0" becomes "1" and returns "0"; then
            // expected "0" fails and returns "1"; then expected "1" succeeds and returns "1".
            Assert.Equal("0", presence.ExchangePresenceInfo("busy", "0", "1"));
            Assert.Equal("1", presence.ExchangePresenceInfo("busy", "0", "2"));
            Assert.Equal("1", presence.ExchangePresenceInfo("busy", "1", "2"));
            // With true as the fourth argument, the value becomes "3" although "0" was expected,
            // as the read below confirms.
            Assert.Equal("2", presence.ExchangePresenceInfo("busy", "0", "3", true));

            // an update while logged on keeps the value; once the user is no longer logged on it is reset
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddHours(1), Now.AddHours(2)), AUPAddAppointmentFlags.None));
            Assert.Equal("3", presence.ExchangePresenceInfo("busy", "3", "3"));
            // Deleting the signed-on appointment ends the logon, so the value is reset and reads
            // back as "0".
            StartedModule.AsSystem(() => presence.DeleteAppointment(signedOn));
            Assert.Equal("0", presence.ExchangePresenceInfo("busy", "0", "0"));
        }

        [Fact]
        public void AClientsDisconnectRemovesItsAppointmentsAndSignsTheUserOff()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATSecurityAccessToken system = StartedModule.AsSystem(() => ATAuthenticationServices.SecurityAccessToken);
            // The connection is made with the system token under the name "PC1".
            var client = ATConnectionHost.Connect<IAUPClientContract>(system, "PC1");
            client.Interface.Attach(user, false, false);

            // First an automatic signed-off entry is added, then an unlimited signed-on
            // appointment, which becomes current.
            client.Interface.AddAutoSignedOff();
            client.Interface.AddWellknownAppointment(module.Services.StdSignedOnStatusGuid, AUPPeriod.NewPeriodUnlimited, AUPAddAppointmentFlags.None, false);
            // True as the last argument ties this appointment to the client, and the disconnect
            // below removes it.
            ATGuid meeting = client.Interface.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, Now.AddHours(1), Now.AddHours(2)), AUPAddAppointmentFlags.None, true);
            Assert.Equal(module.Services.StdSignedOnStatusGuid, StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid);
            Assert.Equal(1, Rows("appointmentGuid = @p0", meeting));

            // Disposing the client drops the connection. Its appointment removal and sign-off then
            // happen asynchronously.
            client.Dispose();

            Assert.True(StartedModule.WaitUntil(() => Rows("appointmentGuid = @p0", meeting) == 0));
            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.CurrentAppointment).StatusGuid == module.Services.StdSignedOffStatusGuid));
        }
    }
}
