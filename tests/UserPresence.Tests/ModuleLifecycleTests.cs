/*
 * Covers the module's life under the host: contract registration at init, table creation, stored
 * statuses and settings at start, withdrawal of objects at stop, and reloading at restart. Some
 * tests change shared state, such as the settings file beside the test binaries, the stored table
 * version or the host's default language. Where they restore it, they do so in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Host;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using Xunit;

namespace UserPresence.Tests
{
    /// <summary>The host loads, starts, stops and restarts the module.</summary>
    public class ModuleLifecycleTests
    {
        [Fact]
        public void InitRegistersTheContractsAndTheSecuredClass()
        {
            using var module = new StartedModule();
            ATSecurityAccessToken token = ATSecurityAccessToken.CreateUserToken(module.AddUser());

            // Both connections open with a user token, which shows that init registered the
            // contracts.
            using (var client = ATConnectionHost.Connect<IAUPClientContract>(token))
                Assert.NotNull(client);
            using (var service = ATConnectionHost.Connect<IAUPUserServiceContract>(token))
                Assert.NotNull(service);
        }

        [Fact]
        public void StartCreatesTheTablesStoresTheStatusesAndReadsTheSettings()
        {
            using var module = new StartedModule();

            // After start, the table version is 7 and all six listed tables exist.
            Assert.Equal(7, ATDataServices.GetVersion("UserPresence.TablesVersionId"));
            Assert.Equal(6, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('AppointmentStatusList', 'AppointmentPatterns', 'Appointments', 'AUPPatternsOrder', 'AUPDataState', 'AUPUserStatusList')"));
            // Eight status rows are stored, and the booked status is named Busy in English.
            Assert.Equal(8, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM AppointmentStatusList"));
            Assert.Equal("Busy", module.Services.GetAppointmentStatus(module.Services.StdBookedStatusGuid).GetName("en"));
            Assert.True(module.Services.KeepAliveInfo.Enabled);
            // The shipped settings enable keep-alive with a life time of one minute.
            Assert.Equal(TimeSpan.FromMinutes(1), module.Services.KeepAliveInfo.LifeTime);
        }

        [Fact]
        public void KeepAliveEnabledWithoutALifeTimeLastsAMinute()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "UserPresence.xml");
            string settings = File.ReadAllText(file);
            // Removes the livetime attribute. The inequality check proves the exact text was
            // there, so the test cannot pass without changing anything.
            string withoutLifeTime = settings.Replace("<keepaliveinfo enabled=\"true\" livetime=\"1\" />", "<keepaliveinfo enabled=\"true\" />");
            Assert.NotEqual(settings, withoutLifeTime);
            try
            {
                File.WriteAllText(file, withoutLifeTime);
                using var module = new StartedModule();
                Assert.Equal(TimeSpan.FromMinutes(1), module.Services.KeepAliveInfo.LifeTime);
            }
            finally
            {
                // Restores the settings file even when the start or an assertion fails.
                File.WriteAllText(file, settings);
            }
        }

        [Fact]
        public void AnUpgradeThatFailsOnTheWayIsRepeatedAtTheNextStart()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            module.Presence(user);
            // Stops the module before the version and data change, so the next Start upgrades from
            // version 6.
            module.Module.Stop();
            // an installation of the older table version whose team text cannot be read yet
            ATDataServices.SetVersion("UserPresence.TablesVersionId", 6);
            // A team text value that makes the upgrade throw during Start.
            TestDatabase.Scalar("UPDATE Appointments SET infoTextTeam = 'C1Office' WHERE ownerGuid = @p0", user);
            Assert.ThrowsAny<Exception>(() => module.Module.Start());

            // With a value the upgrade accepts, the next start repeats the upgrade and completes.
            TestDatabase.Scalar("UPDATE Appointments SET infoTextTeam = 'A1Office' WHERE ownerGuid = @p0", user);
            module.Module.Start();

            // The row has been rewritten to start with B1, and the version has reached 7.
            Assert.StartsWith("B1", (string)TestDatabase.Scalar("SELECT infoTextTeam FROM Appointments WHERE ownerGuid = @p0", user));
            Assert.Equal(7, ATDataServices.GetVersion("UserPresence.TablesVersionId"));
        }

        /// <summary>
        /// Name of the first admin pattern in a freshly created template, which depends on the
        /// language taken at setup.
        /// </summary>
        private static string FirstProfile(StartedModule a_module) =>
            StartedModule.AsSystem(() => a_module.ConfigManager.CreateTemplate()).AdminPatterns[0].Name;

        [Fact]
        public void TheHostsDefaultLanguageIsTakenAtTheFirstStartOnly()
        {
            ATHost host = null;
            try
            {
                // The first module hands out its host, so the language can be reset in finally,
                // and it gets English names.
                using (var english = new StartedModule(a_host => host = a_host))
                    Assert.Equal("Present", FirstProfile(english));

                // This module starts with German as default, and its patterns get German names.
                using var module = new StartedModule(a_host => a_host.LanguageManager.DefaultLanguage = "de");
                Assert.Equal(15, ATDataServices.GetVersion("UserPresence.ConfigLanguageSettings"));
                Assert.Equal("Anwesend", FirstProfile(module));

                // Switching back to English and restarting does not change the names.
                host.LanguageManager.DefaultLanguage = "en";
                module.Module.Stop();
                module.Module.Start();
                Assert.Equal("Anwesend", FirstProfile(module));
            }
            finally
            {
                host.LanguageManager.DefaultLanguage = "en";
            }
        }

        [Fact]
        public void StopWithdrawsTheObjectsAndARestartLoadsTheUsersAgain()
        {
            using var module = new StartedModule();
            ATGuid user = module.AddUser();
            var client = ATConnectionHost.Connect<IAUPClientContract>(ATSecurityAccessToken.CreateUserToken(user), "PC1");
            client.Interface.Attach(null, true, true);
            // A booked appointment that started a minute ago and ends a second from now.
            StartedModule.AsSystem(() => module.Presence(user).AddAppointment(
                module.Appointment(user, module.Services.StdBookedStatusGuid, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(1)), AUPAddAppointmentFlags.None));

            module.Module.Stop();
            // After stop, the module no longer hands out its services or config manager.
            Assert.Null(module.Module.GetObject("AUPUserPresenceServices"));
            Assert.Null(module.Module.GetObject("AUPConfigManager"));
            // the client was detached
            Assert.Throws<InvalidOperationException>(() => client.Interface.GetCurrentAppointment());

            // the meeting ends while the module is stopped; loading the user at start replaces it by signed off
            System.Threading.Thread.Sleep(1500);
            // At start the user is loaded again. The meeting has ended by then, so exactly one
            // signed-off entry replaces it.
            module.Module.Start();
            Assert.True(StartedModule.WaitUntil(() => TestDatabase.Appointments(user, module.Services.StdSignedOffStatusGuid) == 1));
            Assert.Equal(0, TestDatabase.Appointments(user, module.Services.StdBookedStatusGuid));
        }
    }
}
