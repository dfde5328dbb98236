/*
 * Tests presence templates through the config manager. The areas covered are saving, reading,
 * querying, duplicating and deleting templates, applying a changed template to its users, the
 * host's user hooks, rights and policy, group moves, graph app updates, and resetting a user to
 * its template. Templates are edited through GetUserConfig and SetUserConfig, handing back the
 * mask read unchanged. Calls go through StartedModule.AsSystem, and manager.Reset is called before
 * a read that must come from the database. Changes pushed to users are applied asynchronously, so
 * those checks poll with WaitUntil.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Visualization;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>Presence templates and the users they apply to, through "AUPConfigManager".</summary>
    public class TemplateTests
    {
        [Fact]
        public void TemplatesAreSavedReadQueriedDuplicatedAndDeleted()
        {
            using var module = new StartedModule();
            IAUPConfigManager manager = module.ConfigManager;
            // A new, unsaved template is created. The random name suffix makes the later query by
            // name match this test's template only.
            AUPUserPresenceTemplateSerial template = StartedModule.AsSystem(() => manager.CreateTemplate());
            template.Name = "Sales " + Guid.NewGuid().ToString("N");
            template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
            config.AwayAutoMinutes = 25;
            template.SetUserConfig(config, mask);

            ATGuid guid = StartedModule.AsSystem(() => manager.SaveTemplate(template));

            // read back from the database, with the default (empty) microphone whitelist
            manager.Reset();
            // After Reset this read comes from the database; the config value 25 and the mask must
            // survive the round trip.
            AUPUserPresenceTemplateSerial read = StartedModule.AsSystem(() => manager.GetTemplate(guid, false));
            read.GetUserConfig(out AUPUserConfig readConfig, out AUPUserConfigData readMask);
            Assert.Equal((25, mask), (readConfig.AwayAutoMinutes, readMask));
            // Each admin profile of the template is stored as one AppointmentPatterns row owned by
            // the template's guid.
            Assert.Equal(template.AdminPatterns.Count, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE ownerGuid = @p0", guid));
            Assert.Equal(guid, StartedModule.AsSystem(() => manager.QueryTemplates(AUPTemplateQueryParam.Name, template.Name)).Cast<AUPUserPresenceTemplateSerial>().Single().Guid);

            // a second editor's copy, read before the first editor saved, is refused
            AUPUserPresenceTemplateSerial other = StartedModule.AsSystem(() => manager.GetTemplate(guid, false));
            // Saving the first copy makes the second copy stale, so saving the second copy throws
            // ArgumentException.
            StartedModule.AsSystem(() => manager.SaveTemplate(read));
            Assert.Throws<ArgumentException>(() => StartedModule.AsSystem(() => manager.SaveTemplate(other)));

            // Duplicating returns a new guid, and the copy gets its own profile rows.
            ATGuid copy = StartedModule.AsSystem(() => ((AUPConfigManager)manager).TemplateDuplicate(guid, ATGuid.Empty));
            Assert.NotEqual(guid, copy);
            Assert.Equal(template.AdminPatterns.Count, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE ownerGuid = @p0", copy));

            // Deleting removes the template and its profile rows together.
            StartedModule.AsSystem(() => manager.DeleteTemplate(guid));
            Assert.Null(StartedModule.AsSystem(() => manager.GetTemplate(guid, false)));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentPatterns WHERE ownerGuid = @p0", guid));
        }

        [Fact]
        public void AChangedTemplateIsAppliedToItsUsers()
        {
            using var module = new StartedModule();
            // The group is created with its own template, and the user is placed in that group.
            ATGuid group = module.AddGroupWithTemplate(out ATGuid templateGuid);
            ATGuid user = module.AddUser("Anna", group);
            IAUPUserPresence presence = module.Presence(user);
            ATGuid holiday = module.Services.StdHolidayStatusGuid;

            AUPUserPresenceTemplateSerial template = StartedModule.AsSystem(() => module.ConfigManager.GetTemplate(templateGuid, false));
            // A new admin profile with the holiday status is added to the group's template.
            template.AdminPatterns.Add(new AUPAppointmentPattern { Name = "Training", StatusGuid = holiday });
            template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
            config.AwayAutoMinutes = 5;
            template.SetUserConfig(config, mask);
            // Every status is made active except do-not-disturb.
            foreach (AUPAppointmentStatus status in template.AppointmentStatusList)
                status.Active = status.StatusGuid != module.Services.StdDontDisturbStatusGuid;
            StartedModule.AsSystem(() => module.ConfigManager.SaveTemplate(template));

            // The template reaches the user asynchronously, so the test waits for the new profile
            // before checking the rest.
            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.AppointmentPatterns).Cast<AUPAppointmentPattern>().Any(p => p.Name == "Training")));
            Assert.Equal(5, StartedModule.AsSystem(() => presence.UserConfig).AwayAutoMinutes);
            Assert.False(StartedModule.AsSystem(() => presence.AppointmentStatusList[module.Services.StdDontDisturbStatusGuid]).Active);
            // The inactive status is also left out of the user's stored status list.
            Assert.DoesNotContain(module.Services.StdDontDisturbStatusGuid.ToString(), (string)TestDatabase.Scalar("SELECT statusGuid FROM AUPUserStatusList WHERE ownerGuid = @p0", user));
        }

        [Fact]
        public void ARemovedUsersDataIsPurged()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            StartedModule.AsSystem(() => presence.AddAppointment(module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)), AUPAddAppointmentFlags.None));

            // the host's user hooks, as it calls them on the config manager it was handed
            IAUPConfigManager hooks = module.ConfigManager;
            ATUserSerial serial = module.Host.UserManager.UserGet(user);
            hooks.UserNew(user, serial);
            module.Host.UserManager.UserUpdate(user, a_email: "anna.new@example.test");
            hooks.UserChanged(serial, module.Host.UserManager.UserGet(user));
            module.Host.UserManager.UserRemove(user);
            hooks.UserRemoved(user);

            // After the removal hook, no rows owned by the user remain in these tables, and no
            // profile order created by the user remains either.
            foreach (string table in new[] { "Appointments", "AppointmentPatterns", "AUPUserStatusList" })
                Assert.Equal(0, (int)TestDatabase.Scalar($"SELECT COUNT(*) FROM {table} WHERE ownerGuid = @p0", user));
            Assert.Equal(0, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AUPPatternsOrder WHERE creationUserGuid = @p0", user));
        }

        [Fact]
        public void RightsPolicyAndCalendarSyncUsersAreReported()
        {
            using var module = new StartedModule();
            var manager = (AUPConfigManager)module.ConfigManager;
            // This template switches on server-side groupware sync for its users.
            ATGuid group = module.AddGroupWithTemplate(out _, a_template =>
            {
                a_template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
                config.GroupWareSyncMethodeByServer = true;
                a_template.SetUserConfig(config, mask);
            });
            ATGuid syncing = module.AddUser("Anna", group);
            ATGuid other = module.AddUser();
            module.Presence(syncing);
            module.Presence(other);
            // With all functions removed, the second user's policy is Disabled and it drops out of
            // the calendar sync list.
            module.Host.UserManager.UserSetFunctions(other, new string[0]);

            Hashtable rights = manager.GetRightAttributes("calberelAtlasUserPresence");
            Assert.Contains("AppointmentPattern.RightDelete", rights.Keys.Cast<string>());
            Assert.Equal(AUPPolicy.Enabled, AUPConfigManager.GetPolicy(syncing));
            Assert.Equal(AUPPolicy.Disabled, AUPConfigManager.GetPolicy(other));
            ATGuidCollection users = StartedModule.AsSystem(() => manager.GetUsersWithCalendarSync());
            Assert.Contains(syncing, users);
            Assert.DoesNotContain(other, users);
        }

        /// <summary>
        /// Edits one value and hands the mask read back unchanged.
        /// </summary>
        private static void SetAwayAutoMinutes(AUPUserPresenceTemplateSerial a_template, int a_minutes)
        {
            a_template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
            config.AwayAutoMinutes = a_minutes;
            a_template.SetUserConfig(config, mask);
        }

        [Fact]
        public void AMovedUserGetsTheTemplateOfItsNewGroup()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            ATGuid group = module.AddGroupWithTemplate(out _, a_template => SetAwayAutoMinutes(a_template, 7));

            // Moving the user applies the new group's template asynchronously, hence the longer
            // 20000 wait.
            module.Host.UserManager.UserMove(user, group);

            Assert.True(StartedModule.WaitUntil(() => StartedModule.AsSystem(() => presence.UserConfig).AwayAutoMinutes == 7, 20000));
        }

        [Fact]
        public void AChangedGraphAppIsWrittenIntoTheTemplatesThatUseIt()
        {
            using var module = new StartedModule();
            // A random app id ensures that only this test's template refers to the app.
            string appId = Guid.NewGuid().ToString("D");
            module.AddGroupWithTemplate(out ATGuid templateGuid, a_template =>
            {
                a_template.GetUserConfig(out AUPUserConfig config, out AUPUserConfigData mask);
                config.GroupWareLocalSyncType = AUPGroupWareLocalSyncType.GraphApi;
                config.GroupWareOutlook365AppId = appId;
                a_template.SetUserConfig(config, mask);
            });

            // Storing the app in the pool writes its name and tenant into every template that uses
            // its id.
            module.Host.GraphAppPool.SetApp(new EfGraphApp { AppId = appId, Displayname = "Calendar", ClientSecret = "secret", Tenant = "contoso", AuthorizationRedirectUrl = "https://localhost/" });

            // Reset makes the following read come from the database.
            module.ConfigManager.Reset();
            StartedModule.AsSystem(() => module.ConfigManager.GetTemplate(templateGuid, false)).GetUserConfig(out AUPUserConfig saved, out _);
            // the secret and the redirect address are not copied into templates
            Assert.Equal(("Calendar", "contoso", "DummyClientSecret", "DummyAuthorizationRedirectUrl"),
                (saved.GroupWareOutlook365AppName, saved.GroupWareOutlook365Tenant, saved.GroupWareOutlook365ClientSecret, saved.GroupWareOutlook365RedirectUrl));
        }

        [Fact]
        public void AResetPutsAUsersSettingsBackToItsTemplateAndIsLoggedForTheUser()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            IAUPUserPresence presence = module.Presence(user);
            AUPUserConfig config = StartedModule.AsSystem(() => presence.UserConfig);
            // 15 differs from the template's value of 10, so the reset below has something to
            // undo.
            config.AwayAutoMinutes = 15;
            StartedModule.AsSystem(() => presence.UserConfig = config);
            var done = new List<ATGuid>();

            // The callback receives the users that were reset, and done collects them.
            StartedModule.AsSystem(() => ((AUPConfigManager)module.ConfigManager).ResetUserPresenceConfigToDefault(new List<ATGuid> { user }, done.AddRange));

            Assert.Equal(10, StartedModule.AsSystem(() => presence.UserConfig).AwayAutoMinutes);
            Assert.Equal(new[] { user }, done);
            // one change-log entry for the user, placed at the user's config group
            string group = module.Host.UserManager.ConfigGroupGetPath(module.Host.UserManager.UserGet(user).ParentObjectGuid);
            // Exactly one log entry is expected: action UserPresenceConfigReset, a location ending
            // in " > " plus the config group path, and an empty error.
            Assert.Single(ATVisualActionLogging.Entries, a_entry => a_entry.Action == "UserPresenceConfigReset" && a_entry.Location.EndsWith(" > " + group) && a_entry.Error == "");
        }
    }
}
