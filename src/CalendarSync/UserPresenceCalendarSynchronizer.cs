/*
 * Connects the server's calendar synchronization dispatcher to user presence data. Start registers
 * the new-appointments callback and starts the dispatcher, all under m_lock. Only if that succeeds
 * does it start the worker, the configuration listener and bulk registration of all calendar
 * users. Appointment lists delivered by the dispatcher are queued on the worker. User-manager
 * events (new user, removed user, changed e-mail) become register, unregister or update calls, and
 * are ignored while m_isStarted is false. Presence configuration changes become update calls.
 * WaitForStop clears the flag, then shuts down the dispatcher, the listener and the worker, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserPresence;

using CALBEREL.Atlas.Mapi;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Connection;



namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// Synchronizes calendar entries delivered by the SynchService with XPhone user settings
    /// like presence, contacts etc.
    /// The implementation is session singleton, lifetime it the same as of the calendar accessing library.
    /// </summary>
    internal class UserPresenceCalendarSynchronizer
    {
        /// <summary>
        /// One shared instance. Its private constructor creates the listener and the worker once,
        /// so each Start and WaitForStop reuses those same objects.
        /// </summary>
        internal static readonly UserPresenceCalendarSynchronizer Instance = new UserPresenceCalendarSynchronizer();
        public static string LogClass = "UserPresenceCalendarSynchronizer";

        private UserPresenceConfigListener m_configListener;
        private UserPresenceSynchronizationWorker m_syncWorker;

        /// <summary>
        /// Gate for the public user methods. It is set at the end of Start whether or not the
        /// dispatcher started, and WaitForStop clears it before anything else.
        /// </summary>
        private bool m_isStarted;
        private readonly object m_lock = new object();
        
        private UserPresenceCalendarSynchronizer()
        {
            m_configListener = new UserPresenceConfigListener();
            // The handler is attached only here, once per instance, so calling the listener's
            // Start again does not add it a second time.
            m_configListener.ConfigChanged += new EventHandler<CalendarSyncEventArgsConfigChanged>(m_configListener_ConfigChanged);
            m_syncWorker = new UserPresenceSynchronizationWorker();
        }

        public void Start()
        {
            try
            {
                lock (m_lock)
                {
                    // The dispatcher must report a successful startup before the worker, the
                    // listener and user registration start; otherwise only a trace is written.
                    if (createAndInitProcessConnection())
                    {
                        UserPresence.Log.CalendarSync.TRACE("Calendar synchronization process started.");
                        // The worker's Startup empties its queue, so any appointment lists
                        // enqueued before this call are dropped.
                        m_syncWorker.Startup();
                        m_configListener.Start();
                        registerAllCalendarUsers();
                    }
                    else
                    {
                        UserPresence.Log.CalendarSync.TRACE("No calendar synchronization processes are available!");
                    }
                    m_isStarted = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown. If the exception occurs before the last
                // statement of the lock block, m_isStarted stays false and every later user call
                // is ignored.
                UserPresence.Log.CalendarSync.LOG_ERROR(getLogClass("Start"), ex);
            }
        }

        public void WaitForStop()
        {
            // Cleared before taking the lock, so RegisterUser, UnregisterUser and the user-manager
            // handlers return early while shutdown is still running.
            m_isStarted = false;

            try
            {
                lock (m_lock)
                {
                    shutdownProcessConnection();
                }
                m_configListener.Stop();
                // Clears pending appointment lists and joins the worker thread for at most ten
                // seconds.
                m_syncWorker.SignalShutdownAndWait();
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_ERROR(getLogClass("WaitForStop"), ex);
            }
        }

        public void RegisterUser(ATGuid a_userGuid)
        {
            if (!m_isStarted) return;
            DoRegisterUser(a_userGuid);
        }
        public void UnregisterUser(ATGuid a_userGuid)
        {
            if (!m_isStarted) return;
            DoUnregisterUser(a_userGuid);
        }

        private void m_configListener_ConfigChanged(object a_sender, CalendarSyncEventArgsConfigChanged a_e)
        {
            // Every user in the event is forwarded as RegisterOrUpdateUser. This handler does not
            // check m_isStarted.
            foreach(var userGuid in a_e.UserGuids) DoUpdateUser(userGuid);
        }
        #region IsMapiEnabled

        public bool IsMapiEnabled()
        {
            try
            {
                ATCalendarSyncMapiDetection.MapiDetection detection;
                // The loader's config file is consulted first: Enabled or Disabled returns at
                // once, and any other detected value falls through to asking the MAPI support
                // connector.
                ATCalendarSyncMapiDetection.TryLoadMapiDetection(ATLoaderServices.ConfigFilePath, out detection);
                if (ATCalendarSyncMapiDetection.MapiDetection.Enabled == detection)
                {
                    UserPresence.Log.CalendarSync.LOG_DEBUG(getLogClass("IsMapiEnabled"), "load from atlas.xml -> enabled");
                    return true;
                }
                if (ATCalendarSyncMapiDetection.MapiDetection.Disabled == detection)
                {
                    UserPresence.Log.CalendarSync.LOG_DEBUG(getLogClass("IsMapiEnabled"), "load from atlas.xml -> disabled");
                    return false;
                }

                // Error code 0 from GetMapiSupport means MAPI is supported. Any other code, or any
                // exception, makes the method return false.
                var connector = ATObjectFactory.Instance.Resolve<IATMapiSupportConnector>(true);
                var error = connector.Interface.GetMapiSupport();
                UserPresence.Log.CalendarSync.TRACE("MapiSupport Enabled: {0} ErrorCode: {1}", error == 0, error);
                return error == 0;
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.ERROR(ex);
                // Default
                return false;
            }
        }

        #endregion



        #region sync processing

        private bool createAndInitProcessConnection()
        {
            // Hands _connection_OnNewAppointments to the dispatcher, so each appointment list it
            // delivers is queued on the worker.
            CalendarSyncDispatcher.RegisterNewAppointmentsEvent(new ProcessNewAppointmentsDelegate(_connection_OnNewAppointments));
            // Start uses this result to decide whether the rest of startup runs.
            return CalendarSyncDispatcherAccess.GetInstance().Startup();
        }


        private void shutdownProcessConnection()
        {
            CalendarSyncDispatcherAccess.GetInstance().Shutdown();
        }



        private void registerAllCalendarUsers()
        {
            // DoRegisterUser serves as the callback, so each user found is registered with the
            // dispatcher as RegisterUser would do, but without the m_isStarted check.
            CalendarSyncUserRegistrar.StartRegisterCalendarSyncUsers(new RegisterUserCallback(this.DoRegisterUser));
        }
        #endregion sync method



        #region UserManager API


        public void UserRemoved(ATGuid a_userGuid)
        {
            try
            {
                if (!m_isStarted) return;

                DoUnregisterUser(a_userGuid);
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_INFO(getLogClass("UserRemoved"), ex);
            }
        }


        public void UserNew(ATGuid a_userGuid, ATUserSerial a_user)
        {
            try
            {
                if (!m_isStarted) return;


                // A new user is registered only when server-side calendar synchronization is
                // active for that user.
                if (IntUserPresenceServices.Instance.IsCalendarSyncMethodByServerActive(a_userGuid))
                {
                    DoRegisterUser(a_userGuid);
                }
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_WARNING(getLogClass("UserNew"), ex);
            }
        }


        public void OnUserChanged(ATUserSerial a_oldUser, ATUserSerial a_newUser)
        {
            try
            {
                if (!m_isStarted) return;

                // Only an e-mail change triggers an update. The comparison is ordinal after
                // trimming: a value that differs only by surrounding spaces counts as unchanged,
                // while one that differs only in letter case counts as changed. A null Email
                // throws and is logged as a warning.
                if (0 != string.CompareOrdinal(a_oldUser.Email.Trim(), a_newUser.Email.Trim()))
                {
                    DoUpdateUser(a_newUser.ObjectGuid);
                }
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_WARNING(getLogClass("OnUserChanged"), ex);
            }

        }
        #endregion UserManager API



        #region Process Connection API
        /// <summary>
        /// Returns true in every case. The dispatcher call itself reports nothing back here.
        /// </summary>
        private bool DoRegisterUser(ATGuid a_userGuid)
        {
            CalendarSyncDispatcherAccess.GetInstance().RegisterOrUpdateUser(a_userGuid);
            return true;
        }

        private void DoUnregisterUser(ATGuid a_userGuid)
        {
            CalendarSyncDispatcherAccess.GetInstance().UnregisterUser(a_userGuid);
        }

        /// <summary>
        /// This is the same dispatcher call as DoRegisterUser; RegisterOrUpdateUser covers both new
        /// and changed users.
        /// </summary>
        private void DoUpdateUser(ATGuid a_userGuid)
        {
            CalendarSyncDispatcherAccess.GetInstance().RegisterOrUpdateUser(a_userGuid);
        }


        #endregion Process Connection API


        #region private methods

        private bool _connection_OnNewAppointments(CalendarAppointmentListData a_appointments)
        {
            // Returns true as soon as the list is queued. The synchronization itself runs later on
            // the worker thread, so its outcome is not reported to the dispatcher.
            m_syncWorker.EnqueueForSynchronization(a_appointments);
            return true;
        }


        /// <summary>
        /// Create CalendarUserData structure to be delivered to the calendar synchronization process
        /// </summary>
        /// <param name="a_userGuid"></param>
        /// <returns>a CalendarUserData structure for the user</returns>
        private CalendarUserData CreateUserData(ATGuid a_userGuid)
        {
            var userData = new CalendarUserData();
            userData.UserGuid = a_userGuid;

            userData.UserPresenceSettings = CreateUserPresenceSettings(a_userGuid);
            AddDataFromUserManager(userData);

            LogUserData(userData);
            return userData;
        }



        private UserPresenceSettings CreateUserPresenceSettings(ATGuid a_userGuid)
        {
            try
            {
                // Loads the presence in the system context, passing the user info string obtained
                // from CalendarSyncUserLookup for this user.
                return UserPresenceServiceConnector.ExecuteInSystemContext<UserPresenceSettings>(() =>
                {

                    UserPresenceSettings upSettings = new UserPresenceSettings();
                    string strUserinfo = CalendarSyncUserLookup.Instance.GetUserInfo(a_userGuid);
                    IAUPUserPresence userPresence = UserPresenceServiceConnector.LoadUserPresence(a_userGuid,
                        strUserinfo);
                    AUPUserConfig userPresenceConfig = userPresence.UserConfig;


                    // Copies the user's groupware settings: auto-enable, flags, number of sync
                    // days and the server-sync method.
                    upSettings.GroupWareAutoEnabled = userPresenceConfig.GroupWareAutoEnabled;
                    upSettings.GroupWareFlags = userPresenceConfig.GroupWareFlags;
                    upSettings.GroupWareSyncDays = userPresenceConfig.GroupWareSyncDays;
                    upSettings.GroupWareSyncMethodeByServer = userPresenceConfig.GroupWareSyncMethodeByServer;
                    upSettings.Profiles = GetPatterns(userPresence);

                    return upSettings;
                });
            }
            catch
            {
                throw;
            }
        }
        #endregion private methods



        #region logging


        private void LogUserData(CalendarUserData a_userData)
        {
            // Writes the same text to both log categories, each only when its own debug level is
            // enabled.
            if (Log.CategorySync.IsDebugEnabled)
            {
                Log.CategorySync.LOG_DEBUG("CategorySync.UserData", "UserData: " + a_userData?.ToString());
            }
            if (UserPresence.Log.CalendarSync.IsDebugEnabled)
            {
                UserPresence.Log.CalendarSync.LOG_DEBUG("CalendarSync.UserData", "UserData: " + a_userData?.ToString());
            }
        }

        #endregion logging



        #region User Manager Handling

        private void AddDataFromUserManager(CalendarUserData a_userData)
        {
            // GetUser in User-Manager
            IATUserManager userManager =
                        ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
            // If the user manager cannot be resolved or the user is not found, the display name,
            // mail, SID and username stay unset.
            if (null != userManager)
            {
                ATUserSerial userManagerData = userManager.UserGet(a_userData.UserGuid, ATUserIncludeFlag.Properties, false, ATUserIncludeFlag.None);
                if (null != userManagerData)
                {
                    // Produces a display name of the form "Last, First (Account)".
                    a_userData.FullDisplayName = String.Format("{0}, {1} ({2})", userManagerData.LastName, userManagerData.FirstName, userManagerData.AccountName);
                    a_userData.Mail = userManagerData.Email;
                    a_userData.Sid = userManagerData.WindowsSid;
                    a_userData.Username = userManagerData.AccountName;
                }
            }
            
        }
        #endregion User Manager Handling

        #region Category Handling

        /// <summary>
        /// Verwendete Funktion fuer die Ermittlung des Benutzer Kategorienamen
        /// Gibt string[] mit allen Kategorienamen zurueck.
        /// </summary>
        /// <param name="a_userPresence"></param> 
        /// <returns>Gibt alle Kategorienamen im string[] return zurueck</returns>
        private String[] GetPatterns(IAUPUserPresence a_userPresence)
        {
            var resultList = new List<string>();
            try
            {
                foreach (AUPAppointmentPattern pattern in a_userPresence.AppointmentPatterns)
                {
                    // Finds each pattern's status by its StatusGuid. Any failure in this loop,
                    // including a failed lookup, jumps to the catch and discards the names
                    // collected so far.
                    AUPAppointmentStatus status = a_userPresence.AppointmentStatusList[pattern.StatusGuid];

                    // Patterns whose status has GroupWareSync or PermNoSet set are skipped. Only
                    // statuses with neither flag set contribute a category name.
                    if ((status.Flags & (AUPStatusFlags.GroupWareSync | AUPStatusFlags.PermNoSet)) == 0)
                    {
                        resultList.Add(pattern.Name);
                        UserPresence.Log.CalendarSync.LOG_DEBUGHIGH("CategorySync.GetAppointmentPatternList()",
                            "Category Add: " + pattern.Name);
                    }
                    else
                    {
                        UserPresence.Log.CalendarSync.LOG_DEBUGHIGH("CategorySync.GetAppointmentPatternList()",
                            "Category Ignore: " + pattern.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_DEBUGHIGH("CategorySync.GetAppointmentPatternList() ", ex.Message + ex.StackTrace);
                resultList = null;
            }

            // After an error the result list is null, so the method returns an empty array instead
            // of a partial list.
            if (null == resultList)
            { 
                return new String[] { };
            }
            return resultList.ToArray();
        }
        #endregion Category Handling



        private static string getLogClass(string a_function)
        {
            // Builds "UserPresenceCalendarSynchronizer.<function>" as the log source, or the bare
            // class name when the function name is null.
            return a_function == null
              ? LogClass
              : LogClass + '.' + a_function;
        }

    }
}
