/*
 * Plugs the user presence module into the host's module lifecycle. InitInternal registers the
 * assembly with the security manager and maps three client contracts to implementations in both
 * the server and client object factories. StartInternal then brings up the presence services,
 * applies the default language once, starts calendar synchronization and opens the calendar
 * database. StopInternal tears these down again, and GetObjectInternal hands out the module's
 * services by name. A restart counter and a retry timer are the only state kept between calls.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using Microsoft.Practices.Unity;
using CalendarDbCreationAndMigration = CALBEREL.Atlas.UserPresence.CalendarDatabase.CalendarDbCreationAndMigration;

namespace CALBEREL.Atlas.UserPresence
{
    public class UserPresenceModuleInfo : ATModuleInfo
    {
        /// <summary>
        /// Set only while applying the default language keeps failing; a one-shot timer that is
        /// re-armed until it succeeds.
        /// </summary>
        private System.Timers.Timer m_configLanguageSettingsTimer;
        /// <summary>
        /// Counts StartInternal calls; any value above 1 marks a restart.
        /// </summary>
        private int m_restartCount;

        public override string ModuleId
        {
            get { return "UserPresence"; }
        }

        public override string ModuleName
        {
            get { return ResX.Ids_ModuleDisplayName; }
        }

        public override int SetupIdCurrent
        {
            // Stored as the ConfigLanguageSettings version once the default language has been
            // applied.
            get { return 15; }
        }

        protected override ATModuleInitResult InitInternal()
        {
            Log.Module.LOG_DEBUGHIGH("UserPresenceModule:Init", "In Init");

            System.Reflection.Assembly[] assemblies = new System.Reflection.Assembly[] { typeof(UserPresenceModuleInfo).Assembly };
            DistributeAssemblyInfos(assemblies);

            ATSecurityManager secMngr = ATSecurityManager.Instance;

            // Serializes assembly registration with other code that locks on this module instance.
            lock (this)
            {
                secMngr.RegisterAssembly();
            }

            secMngr.RegisterSecuredClass(typeof(AUPDirectoryObject));

            // Unity sets the proxy's Root property to this module for every resolved instance, on
            // the server and client side alike. The calendar database implementation below gets no
            // injected property.
            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<IAUPClientContract, AUPClientProxy>(
                new Microsoft.Practices.Unity.InjectionProperty("Root", this));
            ATObjectFactory.Instance.ClientObjectConfiguration.RegisterType<IAUPClientContract, AUPClientProxy>(
                new Microsoft.Practices.Unity.InjectionProperty("Root", this));

            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<IAUPUserServiceContract, AUPUserServiceProxy>(
                 new Microsoft.Practices.Unity.InjectionProperty("Root", this));
            ATObjectFactory.Instance.ClientObjectConfiguration.RegisterType<IAUPUserServiceContract, AUPUserServiceProxy>(
                new Microsoft.Practices.Unity.InjectionProperty("Root", this));

            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<CalendarDatabase.IAUPCalendarDbClientContract, CalendarDatabase.AUPCalendarDbClientImpl>();
            ATObjectFactory.Instance.ClientObjectConfiguration.RegisterType<CalendarDatabase.IAUPCalendarDbClientContract, CalendarDatabase.AUPCalendarDbClientImpl>();

            return ATModuleInitResult.Succeeded;
        }

        protected override void StartInternal()
        {
            ++m_restartCount;

            // On the first start the count is 1, so this is not a restart; on a later start after
            // a stop the count is 2, so it is.
            bool isRestarting = m_restartCount > 1;


            IntUserPresenceServices.Instance.Init(isRestarting);
            // SetupIdOld 0 is taken as a fresh installation and recorded under the NewInstallation
            // key.
            if (SetupIdOld == 0) // no previous setup
            {
                ATDataServices.SetVersion(ModuleId + ".NewInstallation", 1);
            }

            if (false == ConfigurationLanguageSettings())
            {
                // if failed, try again one minute later,
                // since language has to be loaded
                m_configLanguageSettingsTimer = new System.Timers.Timer(60.0 * 1000.0);
                // AutoReset false makes the timer fire once; the handler restarts it itself after
                // another failure.
                m_configLanguageSettingsTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_configLanguageSettingsTimer_Elapsed);
                m_configLanguageSettingsTimer.AutoReset = false;
                m_configLanguageSettingsTimer.Start();
            }

            CalendarSync.UserPresenceCalendarSynchronizer.Instance.Start();

            try
            {
                // Tables are created or migrated before the database manager starts. A failure in
                // either step is logged as fatal and does not abort the module start.
                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();

                CalendarDbManager.Instance.Start();
            }
            catch (Exception e)
            {
                Log.CalendarDb.ERROR(e, null, CALBEREL.Atlas.Log.ATLogLevel.FATAL);
            }
        }

        private void m_configLanguageSettingsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            m_configLanguageSettingsTimer.Stop();

            // Each tick retries once. On failure the timer is armed for another minute; on success
            // the timer is dropped.
            if (ConfigurationLanguageSettings() == false)
            {
                m_configLanguageSettingsTimer.Start();
            }
            else
            {
                m_configLanguageSettingsTimer = null;
            }
        }

        private bool ConfigurationLanguageSettings()
        {
            IATUserLanguageManager langManager =
                ATLoaderServices.GetObject(
                    ATLoaderServices.ModuleIdAtlas,
                    ATLoaderServices.ObjectNameUserLanguageManager) as IATUserLanguageManager;

            if (langManager != null)
            {
                string defaultLanguage = langManager.GetDefaultLanguage();

                // An empty default language counts as not yet available and makes the caller
                // retry.
                if (defaultLanguage.Length > 0)
                {
                    int dataVersion = ATDataServices.GetVersion(ModuleId + ".ConfigLanguageSettings");
                    // Version 0 means the default was never applied. Storing SetupIdCurrent makes
                    // later starts skip the write while still returning true.
                    if (dataVersion == 0)
                    {
                        AUPConfigManager.Instance.SetDefaultLanguage(defaultLanguage);
                        ATDataServices.SetVersion(ModuleId + ".ConfigLanguageSettings", this.SetupIdCurrent);
                    }

                    return true;
                }
            }

            return false;
        }

        protected override void StopInternal()
        {
            // Disposing ends a pending retry; the field is cleared so a later start builds a new
            // timer.
            m_configLanguageSettingsTimer?.Dispose();
            m_configLanguageSettingsTimer = null;
            // The database manager is only asked to shut down here. It is waited for last, after
            // the presence services and the calendar synchronizer have stopped.
            CalendarDbManager.Instance.RequestShutdown();
            IntUserPresenceServices.Instance.Deinit();
            CalendarSync.UserPresenceCalendarSynchronizer.Instance.WaitForStop();
            CalendarDbManager.Instance.ShutdownAndWait();
        }

        protected override object GetObjectInternal(string a_name)
        {
            switch (a_name)
            {
                case "AUPUserPresenceServices":
                    // Presence services and the config manager are handed out only after the
                    // module has started; before that, callers get null.
                    if (State != ATModuleState.Started)
                    {
                        return null;
                    }
                    return IntUserPresenceServices.Instance.GetProxy();
                case "AUPConfigManager":
                    if (State != ATModuleState.Started)
                    {
                        return null;
                    }
                    return AUPConfigManager.Instance;
                case "UserPresenceModuleInfo":
                    return this;
                case "AUPScheduledMeetingFinder":
                    return AUPScheduledMeetingFinder.Instance;
                case "AUPCalendarDb":
                    // A new AUPCalendarDb is built for each request, while AUPObservableCalendarDb
                    // returns the shared manager.
                    return new CalendarDatabase.AUPCalendarDb();
                case "AUPObservableCalendarDb":
                    return CalendarDbManager.Instance;
                // Unknown names yield null.
                default:
                    return null;
            }
        }
    }
}
