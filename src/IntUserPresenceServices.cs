/*
 * Runs the server side of user presence. On Init it prepares and upgrades the SQL tables under a
 * named mutex, merges the status list from UserPresence.xml with the stored one, and reads
 * settings from the same file. It then loads one AUPUserPresence for each user who owns
 * appointment rows, optionally in parallel. Afterwards the singleton serves lookups from two
 * synchronized hashtables, statuses by guid and presence objects by user guid, and creates a
 * presence object on first request under a reader-writer lock. Two timers drive keep-alive expiry
 * and license checks, and a background worker starts the update cycles registered through
 * UpdateCycleInterval. Change notifications go to registered client proxies on a pool task and to
 * subscribed delegates through a low-priority event queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Data.MSSQL;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Cryptography;
using System.Data.SqlClient;
using System.Data;
using Atlas.UMSSrv.UMSSrvManager;
using static CALBEREL.Atlas.ClientConfig.CCHelper;
using System.Timers;

namespace CALBEREL.Atlas.UserPresence {

/// <summary>
/// Implements the presence service interface and receives callbacks from the low-priority event
/// queue. RegisterEvent, UnregisterEvent and KeepAlive come from IntEvents and are overridden
/// further down.
/// </summary>
public sealed class IntUserPresenceServices : IntEvents, IAUPUserPresenceServices, IATAsyncLowPrioEventCallback
{
    /// <summary>
    /// The single shared instance. The constructor is private, so every caller uses this object,
    /// and its state lives for the whole process.
    /// </summary>
    public static readonly IntUserPresenceServices Instance = new IntUserPresenceServices();

    /// <summary>
    /// Named mutex that CheckAndCreateTables holds around the whole table check and upgrade, so two
    /// starts that share the name do not create or alter the tables at the same time. It is static
    /// and shared by all users of this class.
    /// </summary>
    private static Mutex             m_mutexTableCreation = ATCreatePublicMutex.Create(false, "CALBEREL.Atlas.Directory.MSSQL.ATDirectoryDBServicesTTM.m_mutexTableCreation");
    /// <summary>
    /// Status list keyed by status guid, with AUPAppointmentStatus values. CheckAndCreateTables
    /// replaces this object with the list read from the database, or with the XML list when that is
    /// empty. Later code locks on the SyncRoot of whatever object the field holds at that moment.
    /// </summary>
    private System.Collections.Hashtable m_statiDB      = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
    /// <summary>
    /// Cache of presence objects keyed by user guid. GetUserPresence adds entries, and
    /// FreeUserResources and Deinit remove them. Code that walks the values locks SyncRoot and does
    /// its follow-up work, such as StartUpdateCycle, only after leaving the lock.
    /// </summary>
    private System.Collections.Hashtable m_userPresenceCol = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());

    /// <summary>
    /// Keep-alive settings from ReadSettings. The field is null until the settings are read, and
    /// Deinit sets it back to null, which makes the KeepAliveInfo getter read the file again.
    /// </summary>
    private AUPKeepAliveInfo m_keepAliveInfo;
    /// <summary>
    /// Runs m_keepAliveTimer_Elapsed at the keep-alive lifetime interval. It is created only when
    /// keep-alive is enabled at Init.
    /// </summary>
    private System.Timers.Timer m_keepAliveTimer;
    /// <summary>
    /// Runs the license check for all loaded users every five minutes.
    /// </summary>
    private System.Timers.Timer m_licenseTimer;
    /// <summary>
    /// Stays false while Init runs. GetUserPresence uses it to choose deferred initialization
    /// during the initial load, and GetUsersWithCalendarSync and GetUsersWithLocalOffice365Sync
    /// return early until it is set.
    /// </summary>
    private bool m_initComplete = false;
    /// <summary>
    /// Read from the ignorepermanentstatusesforvoicemail element. It switches
    /// CheckUserStatusAndGetDateTimeBack to the rule in which a filtered SignedOn or SignedOff
    /// status counts only when no other status is active.
    /// </summary>
    private bool m_ignorePermanentStatusesForVoiceMailEnabled = false;
	/// <summary>
	/// Serializes the creation of new presence objects in GetUserPresence. Recursion is not
	/// allowed, so code that holds the lock must not reach a path that enters it again.
	/// </summary>
	private System.Threading.ReaderWriterLockSlim m_lockGetUserPresence = new System.Threading.ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

    /// <summary>
    /// Alternative profile names per status guid, where each list entry maps a language id to a
    /// name. ReadProfileNamesFromXml fills it, and GetLocalizedProfileName and GetAllProfileNames
    /// read it. It is static, so it is shared by every instance.
    /// </summary>
    private static Dictionary<ATGuid, List<StringDictionary>> m_profileNames = new Dictionary<ATGuid, List<StringDictionary>>();
    /// <summary>
    /// Multicast delegates of the status and config subscribers. They change only under m_cs.
    /// </summary>
    private AUPOnAppointmentStatusChangedEventHandler m_statusEvents;
    private AUPOnConfigChangedEventHandler m_configEvents;
    /// <summary>
    /// Cached guids of the standard statuses. Each stays empty until its Std*StatusGuid getter
    /// finds the status by its flag, and Deinit empties them again.
    /// </summary>
    private ATGuid m_standardSignedOffGuid = ATGuid.EmptyGuid();
    private ATGuid m_standardSignedOnGuid  = ATGuid.EmptyGuid();
    private ATGuid m_standardAwayGuid = ATGuid.EmptyGuid();
    private ATGuid m_standardBookedGuid = ATGuid.EmptyGuid();
    private ATGuid m_standardDontDisturbGuid = ATGuid.EmptyGuid();
	private ATGuid m_standardPauseGuid = ATGuid.EmptyGuid();
    /// <summary>
    /// The Holiday and Sick guids are fixed values and are not looked up in the status list.
    /// </summary>
    private ATGuid m_standardHolidayGuid = new ATGuid("90BEA38B-A1A5-493A-B086-E50A0F27A9AF");
    private ATGuid m_standardSickGuid = new ATGuid("065C5599-3263-4562-9F84-DB59CD6B5728");
    /// <summary>
    /// Feature switches set by ReadSettings. They are exposed through properties whose setters
    /// throw.
    /// </summary>
    private bool m_awayFeaturesEnabled = true;
    private bool m_agentFeaturesEnabled = true;
    /// <summary>
    /// Read from nextappointmenttimefilter/numberofdays and exposed as NumberOfDays.
    /// </summary>
    private int m_numberOfDays = 2;
    /// <summary>
    /// Background thread that runs Worker. StartWorker starts it on demand and replaces it if it
    /// has ended.
    /// </summary>
    private Thread m_worker;
    /// <summary>
    /// Schedule entries of type UpdateCycleInfo. There is at most one per owner, because
    /// UpdateCycleInterval updates an existing entry instead of adding a second one.
    /// </summary>
    private ArrayList m_updateCyclesList = ArrayList.Synchronized(new ArrayList());
    /// <summary>
    /// Wakes Worker early when the schedule changes, so it recomputes its wait.
    /// </summary>
    private AutoResetEvent m_resetEvent = new AutoResetEvent(false);
    /// <summary>
    /// Telephony settings read from the telephony element and exposed through internal properties.
    /// These defaults stay when the element or an attribute is missing.
    /// </summary>
    private long m_delayActivate = 2000;
    private long m_diffBetweenActivate = 4000;
    private bool m_enableBatchActivate = true;
    private long m_timeoutData = 7000;
    private bool m_telephonyOptimized = true;
    private bool m_inService = true;
    /// <summary>
    /// Load mode for CreateUserObjects. A value of 0 loads users one after another, a positive
    /// value caps the parallel degree, and -2 caps it at the processor count. Any other negative
    /// value, including this default, leaves the degree unlimited. Any nonzero value also makes
    /// GetUserPresence defer the heavy initialization while Init runs.
    /// </summary>
    private int m_parallelLoad = -1;
    /// <summary>
    /// Read from dataprocessor/datarollbackflags and exposed as DataRollbackFlags.
    /// </summary>
    private long m_dataRollbackFlags = (long)AUPDataRollbackFlags.ResetUnknownData;
    /// <summary>
    /// Lock object for registering, removing and copying the two subscriber delegates.
    /// </summary>
    private object m_cs = 0;

    /// <summary>
    /// Column definitions for the AppointmentStatusList table. They are used only when the table is
    /// created.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsStatusList = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("statusGuid", "NCHAR(36)", false, false, true, "PK_AppointmentStateGuid"),
        new ATMSSQLColumnInfo("statusFlags", "INT", false, false, false, null),
        new ATMSSQLColumnInfo("statusIconID", "TINYINT", false, false, false, null),
        new ATMSSQLColumnInfo("isActive", "BIT", false, false, false, null),
        new ATMSSQLColumnInfo("isDeletable", "BIT", false, false, false, null),
        new ATMSSQLColumnInfo("statusNames", "NVARCHAR(250)", false, false, false, null),
        new ATMSSQLColumnInfo("durations", "BIGINT", false, false, false, null),
        new ATMSSQLColumnInfo("orderIndex", "INT", false, false, false, null)
    };

    /// <summary>
    /// Column definitions for Appointments. They are used to create the table and, when the table
    /// already exists, to add any column it lacks.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsAppointments = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("appointmentGuid", "NCHAR(36)", false, false, true, "PK_AppointmentGuid"),
        new ATMSSQLColumnInfo("appointmentStartTime", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("appointmentEndTime", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("appointmentPriority", "INT", false, false, false, null),
        new ATMSSQLColumnInfo("appointmentConfidentiality", "TINYINT", false, false, false, null),
        new ATMSSQLColumnInfo("isActive", "BIT", false, false, false, null),
        new ATMSSQLColumnInfo("statusGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("patternName", "NVARCHAR(100)", false, false, false, null),
        new ATMSSQLColumnInfo("creationUserGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("ownerGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("creationDateUTC", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("modificationDateUTC", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("originName", "NVARCHAR(50)", true, false, false, null),
        new ATMSSQLColumnInfo("originItemID", "NVARCHAR(4000)", true, false, false, null),
        new ATMSSQLColumnInfo("originModificationTimeUTC", "DATETIME", true, false, false, null),
        new ATMSSQLColumnInfo("infoTextAll", "NVARCHAR(255)", true, false, false, null),
        new ATMSSQLColumnInfo("infoTextTeam", "NVARCHAR(4000)", true, false, false, null),
        new ATMSSQLColumnInfo("callFarwardingInfo", "NVARCHAR(100)", true, false, false, null),
        new ATMSSQLColumnInfo("agentState", "NVARCHAR(100)", true, false, false, null),
        new ATMSSQLColumnInfo("hasKeepAlive", "BIT", true, false, false, null),
        new ATMSSQLColumnInfo("firstTimeActive", "BIT", true, false, false, null),
        new ATMSSQLColumnInfo("setupConference", "NVARCHAR(4000)", true, false, false, null),
        new ATMSSQLColumnInfo("organizer", "NVARCHAR(255)", true, false, false, null),
        new ATMSSQLColumnInfo("location", "NVARCHAR(4000)", true, false, false, null)
    };

    /// <summary>
    /// Column definitions for AppointmentPatterns, used in the same two ways as those of
    /// Appointments.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsPatterns = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("patternGuid", "NCHAR(36)", false, false, true, "PK_AppointmentPatternGuid"),
        new ATMSSQLColumnInfo("patternName", "NVARCHAR(100)", false, false, false, null),
        new ATMSSQLColumnInfo("creationUserGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("ownerGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("statusGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("appointmentConfidentiality", "TINYINT", false, false, false, null),
        new ATMSSQLColumnInfo("isActive", "BIT", false, false, false, null),
        new ATMSSQLColumnInfo("creationDateUTC", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("modificationDateUTC", "DATETIME", false, false, false, null),
        new ATMSSQLColumnInfo("isDefault", "BIT", false, false, false, null),
        new ATMSSQLColumnInfo("infoTextAll", "NVARCHAR(255)", true, false, false, null),
        new ATMSSQLColumnInfo("infoTextTeam", "NVARCHAR(255)", true, false, false, null),
        new ATMSSQLColumnInfo("callFarwardingInfo", "NVARCHAR(100)", true, false, false, null),
        new ATMSSQLColumnInfo("agentState", "NVARCHAR(100)", true, false, false, null),
        new ATMSSQLColumnInfo("isAdmin", "BIT", true, false, false, null),
        new ATMSSQLColumnInfo("readonlyMask", "INT", true, false, false, null),
        new ATMSSQLColumnInfo("adminPatternGuid", "NCHAR(36)", true, false, false, null)
    };

    /// <summary>
    /// Column definitions for AUPPatternsOrder, used only when the table is created.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsPatternsOrder = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("creationUserGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("GUIDs", "NVARCHAR(1800)", true, false, false, null)
    };

    /// <summary>
    /// Column definitions for AUPDataState, used only when the table is created.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsDataState = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("ownerGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("originType", "TINYINT", false, false, false, null),
        new ATMSSQLColumnInfo("collectionIndex", "INT", false, false, false, null),
        new ATMSSQLColumnInfo("dataIdentifier", "NVARCHAR(50)", false, false, false, null),
        new ATMSSQLColumnInfo("action", "TINYINT", false, false, false, null),
        new ATMSSQLColumnInfo("appointmentGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("creationUserGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("dataValue", "NVARCHAR(100)", true, false, false, null)
    };

    /// <summary>
    /// Column definitions for AUPUserStatusList, used only when the table is created.
    /// </summary>
    private static ATMSSQLColumnInfo[] m_columnsUserStatusList = new ATMSSQLColumnInfo[]
    {
        new ATMSSQLColumnInfo("ownerGuid", "NCHAR(36)", false, false, false, null),
        new ATMSSQLColumnInfo("statusGuid", "NVARCHAR(500)", true, false, false, null)
    };

    /// <summary>
    /// Maps the agent provider name passed to AutoConfigProfileAgentData to the enum. The lookup is
    /// case-sensitive, and TeamDesk and CallCenter give the same value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Telephony.AgentProvider> s_translateAgentProvider = new Dictionary<string, Telephony.AgentProvider>()
    {
        { "CTI", Telephony.AgentProvider.CTI },
        { "TeamDesk", Telephony.AgentProvider.CallCenter },
        { "CallCenter", Telephony.AgentProvider.CallCenter }
    };

    /// <summary>
    /// Low-priority queue through which subscriber delegates are invoked, with this object passed
    /// as the callback target. It is static and shared.
    /// </summary>
    private static ATAsyncLowPrioEvent m_eventqueue = new ATAsyncLowPrioEvent();
    /// <summary>
    /// User manager fetched lazily and cached by the UserManager property.
    /// </summary>
    private static User.IATUserManager s_userManager = null;

    /// <summary>
    /// Private, so Instance is the only object of this class.
    /// </summary>
    IntUserPresenceServices() :
        base()
    {
    }

    /// <summary>
    /// Brings the service up. Tables are checked inside a data-access scope, settings are read, and
    /// the keep-alive timer starts if enabled. m_inService is set before users are loaded, because
    /// GetUserPresence returns null otherwise; then licenses are checked once and the license timer
    /// starts. m_initComplete becomes true only at the end, so GetUserPresence may defer
    /// initialization during the load. Any exception is logged and rethrown and leaves
    /// m_initComplete false, and the SqlConnection is closed in every case.
    /// </summary>
    internal void Init(bool a_reassignTemplate)
    {
        SqlConnection connection = null;
        m_initComplete = false;
        try
        {
            // The Main connection supplies the SqlConnection that is used for all table work and
            // for the user load.
            ATDataConnection dbConnection = ATDataServices.GetDBConnection("Main");
            connection = dbConnection.SqlConnection;
            using (dbConnection.StartDataAccess(true))
            {
                // Without a SqlConnection the table step is skipped and only logged, and Init goes
                // on with the rest.
                if (connection != null)
                {
                    CheckAndCreateTables(connection);
                }
                else
                {
                    Log.Module.LOG_DEBUG("IntUserPresenceServices.Init", "Das Connection-Object ist nicht vom Typ SqlConnection");
                }
            }
            // Reads the UserPresence.xml settings, including m_parallelLoad, which
            // CreateUserObjects needs below.
            ReadSettings();

            if (KeepAliveInfo.Enabled)
            {
                // The interval passed here is replaced by the keep-alive lifetime a few lines
                // down; with the one-minute default that is also 60000 ms.
                m_keepAliveTimer = new System.Timers.Timer(60000);
                m_keepAliveTimer.Elapsed += new ElapsedEventHandler(m_keepAliveTimer_Elapsed);
                m_keepAliveTimer.AutoReset = true;
                m_keepAliveTimer.Interval = KeepAliveInfo.LifeTime.TotalMilliseconds;
                m_keepAliveTimer.Start();
            }

            m_inService = true;
            CreateUserObjects(a_reassignTemplate, connection);
            CheckAndCreateLicenseForAll();

            // 300000 ms, so the license check repeats every five minutes while the service runs.
            m_licenseTimer = new System.Timers.Timer(300000);
            m_licenseTimer.Elapsed += new ElapsedEventHandler(m_licenseTimer_Elapsed);
            m_licenseTimer.AutoReset = true;
            m_licenseTimer.Start();
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.Init", "m_licenseTimer started");

            m_initComplete = true;
        }
        catch(Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.Init", e.ToString());
            throw;
        }
        finally
        {
            // CreateUserObjects also uses this connection, so it is closed only here.
            if (connection != null)
                connection.Close();
        }
    }

    /// <summary>
    /// Shuts the service down, stopping new work first. Setting m_inService to false makes
    /// GetUserPresence return null and lets Worker leave its loop. Client proxies are then detached
    /// and every presence object is deinitialized before the cache is cleared. Finally the timers
    /// are disabled and dropped, the schedule and status list are emptied, the cached standard
    /// guids are reset and the subscribers are dropped. Errors are only logged, so a failure skips
    /// the remaining steps without reaching the caller.
    /// </summary>
    internal void Deinit()
    {
        try
        {
            m_inService = false;
            // Proxies are detached first, while the presence objects still exist.
            lock (this.ClientProxys)
            {
                foreach (List<AUPClientProxy> clientProxies in this.ClientProxys.Values)
                {
                    if (clientProxies != null)
                    {
                        // A copy is iterated so the loop stays valid even if the proxy list
                        // changes while a proxy detaches. A failing Detach does not stop the
                        // others.
                        foreach (AUPClientProxy client in clientProxies.ToList())
                        {
                            try
                            {
                                client.Detach();
                            }
                            catch
                            {
                                // exception ignored
                            }
                        }
                    }
                }
            }
            lock (m_userPresenceCol.SyncRoot)
            {
                // Each presence object is deinitialized under the cache lock before the cache is
                // emptied, so GetUserPresence finds nothing afterwards.
                foreach (AUPUserPresence userPresence in m_userPresenceCol.Values)
                {
                    if (userPresence != null)
                    {
                        userPresence.Deinit();
                    }
                }
                m_userPresenceCol.Clear();
            }

            m_keepAliveInfo = null;
            if (m_keepAliveTimer != null)
            {
                // Disabling stops further Elapsed events. A handler that is already running
                // restarts the timer only through its null-conditional call, which the cleared
                // field turns into a no-op.
                m_keepAliveTimer.Enabled = false;
                m_keepAliveTimer = null;
            }

            if (m_licenseTimer != null)
            {
                m_licenseTimer.Enabled = false;
                m_licenseTimer = null;
                Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.Deinit", "m_licenseTimer stopped");
            }

            lock (m_updateCyclesList.SyncRoot)
            {
                // Pending schedule entries are dropped, and the worker thread is left to end its
                // loop after its current wait.
                m_updateCyclesList.Clear();
            }

            lock (m_statiDB.SyncRoot)
            {
                m_statiDB.Clear();	
            }
            // Clearing the cached guids makes the Std*StatusGuid getters search the status list
            // again after the next Init. Holiday and Sick are fixed values and stay as they are.
            m_standardSignedOffGuid = ATGuid.EmptyGuid();
            m_standardAwayGuid = ATGuid.EmptyGuid();
            m_standardSignedOnGuid = ATGuid.EmptyGuid();
            m_standardBookedGuid = ATGuid.EmptyGuid();
            m_standardDontDisturbGuid = ATGuid.EmptyGuid();
            m_standardPauseGuid = ATGuid.EmptyGuid();

            m_statusEvents = null;
            m_configEvents = null;
        }
        catch(Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.Deinit", e.ToString());
        }
    }

    /// <summary>
    /// Saves a new template, resets the config manager, reads the template back by guid from the
    /// database and deletes it again. Errors are caught and not reported.
    /// </summary>
    private void TestTemplate()
    {
        try
        {
	        AUPConfigManager cMan = AUPConfigManager.Instance;
            AUPUserPresenceTemplateSerial t1 = cMan.CreateTemplate();
            ATGuid t1Guid = cMan.SaveTemplate(t1);

            cMan.Reset();

            // Test: Try to get the template from the database
            AUPUserPresenceTemplateSerial t2 = cMan.GetTemplate(t1Guid, false, null);

            cMan.DeleteTemplate(t1.Guid); 
        }
        catch(Exception ex)
        {
            string text = ex.ToString();
        }
    }

    /// <summary>
    /// Brings the schema to structure version 7 and builds the in-memory status list. With the
    /// mutex held, it reads the stored version, lists the existing tables and merges the XML status
    /// list into the stored one. It then creates missing tables, widens and extends existing ones,
    /// encrypts appointment fields during an upgrade, and records the new version last. Any
    /// exception is logged and rethrown, which fails Init, and the command, adapter and mutex are
    /// released in every case.
    /// </summary>
    private void CheckAndCreateTables(SqlConnection a_connection)
    {
        SqlDataAdapter adapter = null;
        SqlCommand command = null;
        try
        {
            m_mutexTableCreation.WaitOne();

            int databaseVersion = ATDataServices.GetVersion("UserPresence.TablesVersionId");
            int dbStructureVersion = 7;
            bool encryptAppointments = false;

            // Example: a stored version of 5 drops the five tables below, which are then recreated
            // empty. A version of 6 keeps them and only sets the encryption flag. A version of 0
            // drops nothing, so any table that already exists is kept. A version of 7 or more
            // skips this block and the version update.
            if (databaseVersion < dbStructureVersion)
            {
                // This is always true with the constant above, so every upgrade from below 7 runs
                // the encryption pass on an Appointments table that already exists.
                if (dbStructureVersion == 7)
                {
                    encryptAppointments = true;
                }
                // AUPUserStatusList is not among the dropped tables.
                if (databaseVersion != 0 && databaseVersion < 6)
                {
                    DBServices.DeleteTable(a_connection, "AppointmentStatusList");
                    DBServices.DeleteTable(a_connection, "AppointmentPatterns");
                    DBServices.DeleteTable(a_connection, "Appointments");
                    DBServices.DeleteTable(a_connection, "AUPPatternsOrder");
                    DBServices.DeleteTable(a_connection, "AUPDataState");
                }
            }

            // sp_tables lists the tables of the current database. Column 2 of its result holds the
            // table name, which the switch below matches exactly.
            command = new SqlCommand("sp_tables @table_type=\"'TABLE'\"", a_connection);
            adapter = new SqlDataAdapter(command);

            DataSet dSet = new DataSet();
            adapter.Fill(dSet);

            bool appointmentsTable = false;
            bool appointmentStatusListTable = false;
            bool appointmentPatternsTable = false;
            bool appointmentPatternsOrderTable = false;
            bool appointmentDataState = false;
            bool appointmentUserStatusList = false;
            foreach(DataRow row in dSet.Tables[0].Rows)
            {
                switch(row[2].ToString())
                {
                    case "AppointmentStatusList":
                    {
                        appointmentStatusListTable = true;
                        break;
                    }
                    case "Appointments":
                    {
                        appointmentsTable = true;
                        break;
                    }
                    case "AppointmentPatterns":
                    {
                        appointmentPatternsTable = true;
                        break;
                    }
                    case "AUPPatternsOrder":
                    {
                        appointmentPatternsOrderTable = true;
                        break;
                    }
                    case "AUPDataState":
                    {
                        appointmentDataState = true;
                        break;
                    }
                    case "AUPUserStatusList":
                    {
                        appointmentUserStatusList = true;
                        break;
                    }
                }
            }

            // Both XML reads run on every start. A failed status read yields null, and the
            // profile-name table keeps whatever was read before the error.
            Hashtable statusList = ReadAppointmentStatusListFromXML();
            ReadProfileNamesFromXml();

            // With an existing status table, the stored list is the base. Each XML status is
            // written over memory and the database, except a standard SignedOff, SignedOn, Away,
            // Booked or Pause status whose guid differs from the one already stored with that
            // flag. If no stored status has the flag, the getter throws, the empty catch swallows
            // the exception, and the XML status is taken.
            if(appointmentStatusListTable)
            {
                m_statiDB = DBServices.ReadStatusListFromDB(true);

                if (statusList != null && statusList.Count > 0)
                {
                    foreach (AUPAppointmentStatus s in statusList.Values)
                    {
                        if ((s.Flags & AUPStatusFlags.IsStdSignedOff) != 0)
                        {
                            try
                            {
                                // Calling the getter also caches the stored guid in its field for
                                // later use.
                                if (this.StdSignedOffStatusGuid != s.StatusGuid)
                                {
                                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", new ATFormatString("DefaultSignedOff status already exists in DB"));
                                    // don't use this status
                                    continue;
                                }
                            }
                            catch
                            {
                                // no exception logging -> exception creation may be slow !!
                            }
                        }
                        else if ((s.Flags & AUPStatusFlags.IsStdSignedOn) != 0)
                        {
                            try
                            {
                                if (this.StdSignedOnStatusGuid != s.StatusGuid)
                                {
                                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", new ATFormatString("DefaultSignedOn status already exists in DB"));
                                    // don't use this status
                                    continue;
                                }
                            }
                            catch
                            {
                                // no exception logging -> exception creation may be slow !!
                            }
                        }
                        else if ((s.Flags & AUPStatusFlags.IsStdAway) != 0)
                        {
                            try
                            {
                                if (this.StdAwayStatusGuid != s.StatusGuid)
                                {
                                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", new ATFormatString("Away status already exists in DB"));
                                    // don't use this status
                                    continue;
                                }
                            }
                            catch
                            {
                                // no exception logging -> exception creation may be slow !!
                            }
                        }
                        else if ((s.Flags & AUPStatusFlags.IsStdBooked) != 0)
                        {
                            try
                            {
                                if (this.StdBookedStatusGuid != s.StatusGuid)
                                {
                                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", new ATFormatString("Booked status already exists in DB"));
                                    // don't use this status
                                    continue;
                                }
                            }
                            catch
                            {
                                // no exception logging -> exception creation may be slow !!
                            }
                        }
                        else if ((s.Flags & AUPStatusFlags.IsStdPause) != 0)
                        {
                            try
                            {
                                if (this.StdPauseStatusGuid != s.StatusGuid)
                                {
                                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", new ATFormatString("Pause status already exists in DB"));
                                    // don't use this status
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                        }

                        // An accepted status replaces any in-memory entry with the same guid and
                        // is passed to SaveAppointmentStatusToDB.
                        m_statiDB[s.StatusGuid] = s;
                        DBServices.SaveAppointmentStatusToDB(s);
                    }
                }
            }

            // When the database yields no statuses, for example because the table is new, the XML
            // list becomes the whole in-memory status list, empty if the XML file failed to load.
            if(m_statiDB.Count == 0)
            {
                m_statiDB = Hashtable.Synchronized(statusList ?? new Hashtable());
            }

            // A newly created status table is seeded from the list now in memory, which came from
            // the XML file.
            if(!appointmentStatusListTable)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "AppointmentStatusList", m_columnsStatusList, null, null);
                }
                catch(Exception e)
                {
                    throw new ATDataTableCreationException("AppointmentStatusList", e);
                }

                lock (m_statiDB.SyncRoot)
                {
                    foreach (AUPAppointmentStatus s in m_statiDB.Values)
                    {
                        DBServices.SaveAppointmentStatusToDB(s);
                    }
                }
            }

            if(!appointmentPatternsTable)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "AppointmentPatterns", m_columnsPatterns, null, null);
                }
                catch(Exception e)
                {
                    throw new ATDataTableCreationException("AppointmentPatterns", e);
                }
            }
            else
            {
                // An existing pattern table only gains missing columns; columns it already has are
                // not altered.
                CheckTableStructure(a_connection, "AppointmentPatterns", m_columnsPatterns);
            }
            
            if(!appointmentsTable)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "Appointments", m_columnsAppointments, null, null);
                }
                catch(Exception e)
                {
                    throw new ATDataTableCreationException("Appointments", e);
                }
            }
            else
            {
                // Either column shorter than 4000 characters is widened to NVARCHAR(4000) before
                // missing columns are added. A failed ALTER is only logged.
                if (TryGetColumnLength(a_connection, "Appointments", "infoTextTeam", out var infoTextTeamLength) && infoTextTeamLength < 4000)
                {
                    ChangeColumnType(a_connection, "Appointments", "infoTextTeam", "NVARCHAR(4000)");
                }
                if (TryGetColumnLength(a_connection, "Appointments", "location", out var locationLength) && locationLength < 4000)
                {
                    ChangeColumnType(a_connection, "Appointments", "location", "NVARCHAR(4000)");
                }
                CheckTableStructure(a_connection, "Appointments", m_columnsAppointments);

                // Only an Appointments table that already existed is encrypted; a freshly created
                // one holds no rows.
                if (encryptAppointments)
                {
                    EncryptAppointments(a_connection);
                }
            }

            // The last three tables are created when missing, but their structure is never
            // checked.
            if (!appointmentPatternsOrderTable)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "AUPPatternsOrder", m_columnsPatternsOrder, null, null);
                }
                catch (Exception e)
                {
                    throw new ATDataTableCreationException("AUPPatternsOrder", e);
                }
            }

            if (!appointmentDataState)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "AUPDataState", m_columnsDataState, null, null);
                }
                catch (Exception e)
                {
                    throw new ATDataTableCreationException("AUPDataState", e);
                }
            }

            if (!appointmentUserStatusList)
            {
                try
                {
                    ATMSSQLDataServices.CreateDatabaseTable(a_connection, "AUPUserStatusList", m_columnsUserStatusList, null, null);
                }
                catch (Exception e)
                {
                    throw new ATDataTableCreationException("AUPUserStatusList", e);
                }
            }

            // The new version is recorded once every step succeeded, so a start that fails on
            // the way repeats the upgrade, the encryption pass included.
            if (databaseVersion < dbStructureVersion)
            {
                ATDataServices.SetVersion("UserPresence.TablesVersionId", dbStructureVersion);
            }
        }
        catch(Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateTables", e.ToString());
            throw;
        }
        finally
        {
            try
            {
                command?.Dispose();
            }
            catch {}
            try
            {
                adapter?.Dispose();
            }
            catch {}
            m_mutexTableCreation.ReleaseMutex();
        }
    }

    /// <summary>
    /// Loads every appointment row into memory and encodes location and infoTextTeam in place.
    /// Changed rows are written back through an UPDATE built by SqlCommandBuilder, which needs the
    /// table's primary key in the result set. Any failure is logged and rethrown as a
    /// table-creation error, so Init fails and the stored version stays unchanged for the next
    /// start.
    /// </summary>
    private void EncryptAppointments(SqlConnection a_connection)
    {
        try
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT * FROM Appointments", a_connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);

                foreach (DataRow row in table.Rows)
                {
                    if (row["location"] != DBNull.Value)
                    {
                        string location = row["location"] as string;
                        // A location that already starts with the fixed prefix is treated as
                        // encoded and left as it is.
                        if (location != null && !location.StartsWith("AAEAAAD/////"))
                        {
                            row["location"] = ATCryptographyBaseServices.SimpleEncrypt2String(location, false);
                        }
                    }
                    if (row["infoTextTeam"] != DBNull.Value)
                    {
                        string infoText = row["infoTextTeam"] as string;
                        if (infoText != null && infoText.Length >= 2)
                        {
                            // A value that starts with A1 or A0 keeps its second character as a
                            // marker: A1text becomes B1 followed by the encoding of text. Any
                            // other value of two or more characters is first decoded as a whole,
                            // and then the decoded value's second character and remainder are
                            // re-encoded in the same way. A decoded result shorter than two
                            // characters throws and fails the pass.
                            if (infoText.StartsWith("A1") || infoText.StartsWith("A0"))
                            {
                                string encrypted = ATCryptographyBaseServices.SimpleEncrypt2String(infoText.Substring(2), false);
                                row["infoTextTeam"] = "B" + infoText[1].ToString() + encrypted;
                            }
                            else
                            {
                                string decrypted = ATCryptographyBaseServices.SimpleDecrypt2String(infoText, false);
                                row["infoTextTeam"] = "B" + decrypted[1].ToString() + ATCryptographyBaseServices.SimpleEncrypt2String(decrypted.Substring(2), false);
                            }
                        }
                    }
                }

                SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.Update(table);
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_ERROR("EncryptAppointments failed", e);
            throw new ATDataTableCreationException("Appointments", e);
        }
    }

    private static string QuoteIdentifier(string a_name)
    {
        // Bracket-quotes a SQL identifier and doubles any closing bracket, so a]b becomes [a]]b].
        return "[" + a_name.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Reads only the schema, through a query that returns no rows, and then adds each listed
    /// column the table lacks using just its name and type text. Errors are logged and not thrown,
    /// so a failed ALTER skips the remaining columns and the caller goes on.
    /// </summary>
    private void CheckTableStructure(SqlConnection a_connection, string a_tableName, ATMSSQLColumnInfo[] a_columns)
    {
        SqlDataAdapter adapter = null;
        try
        {
            adapter = new SqlDataAdapter("Select * from " + QuoteIdentifier(a_tableName) + " WHERE 1=0", a_connection);
            DataSet dSet = new DataSet();
            adapter.Fill(dSet);

            foreach (ATMSSQLColumnInfo column in a_columns)
            {
                if (!dSet.Tables[0].Columns.Contains(column.m_name))
                {
                    SqlCommand command = new SqlCommand("Alter Table " + QuoteIdentifier(a_tableName) + " ADD " + QuoteIdentifier(column.m_name) + " " + column.m_type, a_connection);
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckTableStructure", e.ToString());
        }
        finally
        {
            try
            {
                adapter?.Dispose();
            }
            catch {}
        }
    }

    /// <summary>
    /// Runs ALTER COLUMN with the given type text. Failures are logged and not passed on.
    /// </summary>
    private void ChangeColumnType(SqlConnection a_connection, string a_tableName, string a_columnName, string a_columnType)
    {
        try
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = a_connection;
                command.CommandText = "ALTER TABLE " + QuoteIdentifier(a_tableName) + " ALTER COLUMN " + QuoteIdentifier(a_columnName) + " " + a_columnType;
                command.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.ChangeColumnType", e.ToString());
        }
    }

    /// <summary>
    /// Returns true when the query ran. a_length stays 0 when the column is not found or has no
    /// maximum length, so the caller's "&lt; 4000" check is then also true. A missing row makes
    /// ExecuteScalar return null rather than DBNull, which this check does not catch, and the cast
    /// then throws.
    /// </summary>
    private bool TryGetColumnLength(SqlConnection a_connection, string a_tableName, string a_columnName, out int a_length)
    {
        a_length = 0;
        try
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = a_connection;
                command.CommandText = "SELECT CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName AND COLUMN_NAME = @columnName";
                command.Parameters.AddWithValue("@tableName", a_tableName);
                command.Parameters.AddWithValue("@columnName", a_columnName);
                object result = command.ExecuteScalar();
                if (result != DBNull.Value)
                {
                    a_length = (int)result;
                }
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.GetColumnLength", e.ToString());
            return false;
        }
    }

    /// <summary>
    /// Get all users with groupWareSyncMethodeByServer activated.
    /// </summary>
    /// <returns>An ATGuidCollection representing all users.</returns>
    public ATGuidCollection GetUsersWithCalendarSync()
    {
        // Before Init completes this method returns null, while GetUsersWithLocalOffice365Sync
        // returns an empty collection, so callers must handle both cases.
        ATGuidCollection coll = new ATGuidCollection();
        if (!m_initComplete)
            return null;

        lock (m_userPresenceCol.SyncRoot)
        {
            foreach (AUPUserPresence userPresence in m_userPresenceCol.Values)
            {
                if (userPresence.UserConfig.GroupWareSyncMethodeByServer)
                {
                    coll.Add(userPresence.UserGuid);
                }
            }
        }

        return coll;
    }


    public bool IsCalendarSyncMethodByServerActive(ATGuid a_userGuid)
    {
        // Only cached presence objects are read, so a user that is not loaded gives false and is
        // not loaded here.
        lock (m_userPresenceCol.SyncRoot)
        {
            if (m_userPresenceCol[a_userGuid] is AUPUserPresence userPresence)
            {
                return userPresence.UserConfig.GroupWareSyncMethodeByServer;
            }
        }

        return false;
    }


    /// <summary>
    /// Get all users with GroupWareSyncType "Local" and GroupWareOutlook365AppId (null or not empty) set.
    /// </summary>
    /// <returns>An ATGuidCollection representing all users.</returns>
    public ATGuidCollection GetUsersWithLocalOffice365Sync(string a_graphAppId)
    {
        ATGuidCollection coll = new ATGuidCollection();
        if (!m_initComplete)
            return coll;

        lock (m_userPresenceCol.SyncRoot)
        {
            foreach (AUPUserPresence userPresence in m_userPresenceCol.Values)
            {
                // The app id is compared by string equality. A null argument matches users whose
                // app id is null, and a non-null one must match exactly, including case.
                if ((userPresence.UserConfig.GroupWareLocalSyncType == AUPGroupWareLocalSyncType.Office365) &&
                    (userPresence.UserConfig.GroupWareOutlook365AppId == a_graphAppId))
                {
                    coll.Add(userPresence.UserGuid);
                }
            }
        }

        return coll;
    }

    /// <summary>
    /// Create userpresence objects for all users with existing data.
    /// </summary>
    /// <param name="a_reassignTemplate">Flag indicating if the assigned template of the node
    /// should be reassigned.</param>
    /// <param name="a_connection"></param>
    private void CreateUserObjects(bool a_reassignTemplate, SqlConnection a_connection)
    {
        // Only users who own at least one appointment row are loaded here; every other user is
        // created later on first request. Rows whose ownerGuid does not parse are logged and
        // skipped. Each load goes through GetUserPresence, which may defer the heavy
        // initialization during Init, and with a_reassignTemplate the template is applied again. A
        // failure for one user is logged and does not stop the others.
        SqlDataAdapter adapter = null;
        try
        {
            adapter = new SqlDataAdapter("Select DISTINCT ownerGuid from Appointments", a_connection);
            DataSet dSet = new DataSet();
            adapter.Fill(dSet);

            List<ATGuid> userGuids = new List<ATGuid>();
            foreach(DataRow row in dSet.Tables[0].Rows)
            {
                try
                {
                    ATGuid userGuid = new ATGuid(row["ownerGuid"].ToString());
                    userGuids.Add(userGuid);
                }
                catch(Exception e)
                {
                    Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects", e.ToString());
                }
            }

            Log.Module.LOG_INFO(ATLogEventType.Event, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects", "UserLoad of {0} users with parallelLoad={1} starting", userGuids.Count, m_parallelLoad);
            if (m_parallelLoad == 0)
            {
                // no parallel load
                foreach (var userGuid in userGuids)
                {
                    try
                    {
                        var presence = GetUserPresence(userGuid) as AUPUserPresence;
                        if(presence != null)
                        {
                            if (a_reassignTemplate)
                            {
                                presence.HandleChangedTemplate(ATGuid.EmptyGuid(), null, false);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects", e.ToString());
                        continue;
                    }
                }
            }
            else
            {
                // parallel load
                ParallelOptions options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };
                // Example: parallelload 4 allows at most four workers, -2 on an eight-core machine
                // allows eight, and -1 leaves the limit to the default scheduler.
                if (m_parallelLoad > 0)
                {
                    options.MaxDegreeOfParallelism = m_parallelLoad;
                }
                else if(m_parallelLoad == -2)
                {
                    options.MaxDegreeOfParallelism = Environment.ProcessorCount;
                }
                int threadId = 0;
                // The local-init lambda gives each worker a running number that only tags its log
                // entries. The final lambda does nothing.
                _ = Parallel.ForEach(userGuids, options, 
                    () => { int id = Interlocked.Increment(ref threadId); Log.Module.LOG_DEBUG(String.Format("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects[{0}]", id), "Parallel thread [{0}] initialized, threadId={1}", id, Thread.CurrentThread.ManagedThreadId); return id; },
                    (userGuid, state, id) =>
                    {
                        try
                        {
                            var presence = GetUserPresence(userGuid) as AUPUserPresence;
                            if (presence != null)
                            {
                                if (a_reassignTemplate)
                                {
                                    presence.HandleChangedTemplate(ATGuid.EmptyGuid(), null, false);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Module.LOG_DEBUG(String.Format("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects[{0}]", id), e.ToString());
                        }
                        return id;
                    },
                    id => {} );
            }
        }
        catch(Exception e)
        {
            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CreateUserObjects", e.ToString());
        }
        finally
        {
            try
            {
                if (adapter != null)
                {
                    adapter.Dispose();
                }
                adapter = null;
            }
            catch{}
        }
    }

    /// <summary>
    /// Retrieves a proxy for accessing this object.
    /// </summary>
    /// <returns>A proxy object.</returns>
    public IntUserPresenceServicesProxy GetProxy()
    {
        // Each call creates a new proxy that wraps this instance.
        return new IntUserPresenceServicesProxy(this);
    }

    /// <summary>
    /// Callbacks for the client apps: the handlers are registered as by RegisterEvent.
    /// </summary>
    public event AUPOnAppointmentStatusChangedEventHandler    OnAppointmentStatusChanged
    {
        // Subscribing goes through RegisterEvent, so a handler that is already registered is not
        // added twice.
        add { RegisterEvent(value); }
        remove { UnregisterEvent(value); }
    }
    public event AUPOnConfigChangedEventHandler               OnConfigChanged
    {
        add { RegisterEvent(value); }
        remove { UnregisterEvent(value); }
    }

    #region IAUPUserPresenceServices callbacks

    public AUPAppointmentStatusCollection AppointmentStatusList
    {
        get
        {
            try
            {
                // The values are copied into a new collection under the lock and sorted outside
                // it. On any error null is returned, not an empty collection.
                AUPAppointmentStatusCollection appointmentStatusCollection;
                lock(m_statiDB.SyncRoot)
                {
                    appointmentStatusCollection = new AUPAppointmentStatusCollection(m_statiDB.Values, false, false);
                }
                appointmentStatusCollection.SortIndex(true);
                return appointmentStatusCollection;
            }
            catch(Exception e)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.AppointmentStatusList_get", e);
                return null;
            }
        }
    }

    public ATGuidCollection AppointmentStatusGuids
    {
        get
        {
            // On failure the error is logged and the guids collected so far are returned.
            ATGuidCollection guidList = new ATGuidCollection();

            try
            {
                lock(m_statiDB.SyncRoot)
                {
                    // Get all appointmentStatus IDs
                    foreach (ATGuid guid in m_statiDB.Keys)
                    {
                        guidList.Add(guid);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.AppointmentStatusGuids_get", e);
            }

            return guidList;
        }
    }

    public AUPAppointmentStatus GetAppointmentStatus(ATGuid a_statusGuid)
    {
        // An unknown guid gives null.
        AUPAppointmentStatus status = m_statiDB[a_statusGuid] as AUPAppointmentStatus;
        if(status != null)
        {
            return status;
        }
        return null;
    }

    public void SaveAppointmentStatus(AUPAppointmentStatus a_status)
    {
        // A null status is ignored. Otherwise the status is put into memory first, replacing any
        // with the same guid, and then stored in the database.
        if(a_status == null)
        {
            return;
        }

        m_statiDB[a_status.StatusGuid] = a_status;

        DBServices.SaveAppointmentStatusToDB(a_status);
    }

    public void DeleteAppointmentStatus(ATGuid a_statusGuid)
    {
        try
        {
            // Only a known guid is deleted, first from memory and then from the database, both
            // under the list lock. Errors are logged.
            lock(m_statiDB.SyncRoot)
            {
                if(m_statiDB.ContainsKey(a_statusGuid))
                {
                    m_statiDB.Remove(a_statusGuid);
                    DBServices.DeleteAppointmentStatusFromDB(a_statusGuid);
                }
            }
        }
        catch(Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.DeleteAppointmentStatus", e);
        }
    }

    public IAUPUserPresence CurrentUserPresence
    {
        get
        {
            // Resolves the presence object of the caller's authenticated user.
            return GetUserPresence(ATAuthenticationServices.ClientIdentity.UserGuid);
        }
    }

    /// <summary>
    /// Normal lookup, which does not mark the user as deleted.
    /// </summary>
    public IAUPUserPresence GetUserPresence(ATGuid a_userGuid)
    {
        return GetUserPresence(a_userGuid, false);
    }

    /// <summary>
    /// Returns the cached presence object for a user and creates and caches one on first request.
    /// a_isUserDeleted reaches only the constructor of a new object; a cached object is returned as
    /// it is, whatever the flag says.
    /// </summary>
    public IAUPUserPresence GetUserPresence(ATGuid a_userGuid, bool a_isUserDeleted) // a_isUserDeleted: [ALE-4544],[[AE450_1]][AE457_1]
    {
        // Returns null once Deinit has set m_inService to false.
        if (!m_inService)
        {
            return null;
        }

        AUPUserPresence userPresence = null;
        try
        {
            // exists a local userPresence object for this user ?
            lock (m_userPresenceCol.SyncRoot)
            {
                // Fast path: an existing object is returned under the hashtable lock only, without
                // taking the reader-writer lock.
                userPresence = m_userPresenceCol[a_userGuid] as AUPUserPresence;
                if (userPresence != null)
                {
                    return userPresence;
                }
            }

            // get write lock to create new userPresence object
            m_lockGetUserPresence.EnterWriteLock();

            // in the meantime the object may be added
            lock (m_userPresenceCol.SyncRoot)
            {
                userPresence = m_userPresenceCol[a_userGuid] as AUPUserPresence;
            }

            // create userPresence object: parallel init may be activated
            // [AE457_1]
            bool initExternal = !m_initComplete && m_parallelLoad != 0;

            // The object is created and cached while the write lock is held, so two threads asking
            // for the same new user get the same object. A constructor exception leaves nothing
            // cached.
            if (userPresence == null)
            {
                userPresence = new AUPUserPresence(a_userGuid, a_isUserDeleted, initExternal); // [AE457_1]
                lock (m_userPresenceCol.SyncRoot)
                {
                    m_userPresenceCol[a_userGuid] = userPresence;
                }
            }

            // release lock here to let others continue with other user objects
            m_lockGetUserPresence.ExitWriteLock();

            // start the real init
            if (initExternal)
            {
                // Deferred initialization runs after the write lock is released, so other users'
                // objects can be created meanwhile during a parallel load. While this runs, the
                // object is already visible in the cache.
                userPresence.InitExternal();
            }
        }
        catch(AUPNoObjectForThisGuidException)
        {
            // AUPNoObjectForThisGuidException gives null. Other exceptions are logged, and the
            // method returns whatever object was found or created, possibly null.
            return null;
        }
        catch(Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.GetUserPresence", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(a_userGuid.ToString()), e.ToString()));
        }
        finally
        {
            // Releases the write lock when an exception left it held.
            if(m_lockGetUserPresence.IsWriteLockHeld)
            {
                m_lockGetUserPresence.ExitWriteLock();
            }
        }

        return userPresence;
    }
    public AUPKeepAliveInfo KeepAliveInfo
    {
        // Reads the settings on demand when the value is missing, for example after Deinit.
        get
        {
            // just in case init was not called
            if (m_keepAliveInfo == null)
                ReadSettings();

            return m_keepAliveInfo; 
        }
    }

    /// <summary>
    /// Removes one keep-alive entry and starts an update cycle when the presence object asks for
    /// one. With a local presence object the entry is removed directly. Otherwise, and only when
    /// keep-alive is enabled, each cached object is tried until the first one that removes it.
    /// Returns true when an entry was removed; errors are logged.
    /// </summary>
    internal bool RemoveKeepAlive(IAUPUserPresence a_userPresence, ATGuid a_keepAliveGuid, bool a_bTimeoutAction, string a_workstation)
    {
        bool ret = false;
        try
        {
            // "Standardfälle": Presenceobjekt liegt lokal vor
            if (a_userPresence is AUPUserPresence)
            {
                bool startUpdateCycle = false;
                AUPUserPresence internalUserPresence = (AUPUserPresence)a_userPresence;
                if (internalUserPresence.RemoveKeepAlive(a_keepAliveGuid, a_bTimeoutAction, out startUpdateCycle, a_workstation))
                {
                    if (startUpdateCycle)
                    {
                        internalUserPresence.StartUpdateCycle();
                    }
                    ret = true;
                }
            }
            // ALE_2713: In den Fällen (wo der KeepAlive-Link über das Appinterface angesprochen wird),
            // wird die UserPresence nicht mitgegeben
            else if (this.KeepAliveInfo.Enabled)
            {
                AUPUserPresence userPresence = null;
                // so, we need to search through all pb-Objects to
                // find out which contains the keepAlive to remove
                lock (m_userPresenceCol.SyncRoot)
                {
                    foreach (AUPUserPresence internalUserPresence in m_userPresenceCol.Values)
                    {
                        if (internalUserPresence != null)
                        {
                            bool startUpdateCycle = false;
                            if (internalUserPresence.RemoveKeepAlive(a_keepAliveGuid, a_bTimeoutAction, out startUpdateCycle, a_workstation))
                            {
                                if (startUpdateCycle)
                                {
                                    // has to be "saved" for later
                                    userPresence = internalUserPresence;
                                }
                                // get out of loop else this could find
                                // the keepAlive-Entry again!
                                ret = true;
                                break;
                            }
                        }
                    }
                }

                // we must do it here because of possible
                // deadlocks with the m_userPresenceCol.SyncRoot lock!!!
                if (userPresence != null)
                {
                    userPresence.StartUpdateCycle();
                }
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.RemoveKeepAlive", e);
        }
        return ret;
    }

    /// <summary>
    /// Same two paths as RemoveKeepAlive, but the search through all cached objects does not depend
    /// on the keep-alive setting. Returns true when some object removed the workstation.
    /// </summary>
    internal bool RemoveWorkstation(IAUPUserPresence a_userPresence, string a_workstation)
    {
        bool ret = false;
        try
        {
            // "Standardfälle": Presenceobjekt liegt lokal vor
            if (a_userPresence is AUPUserPresence)
            {
                AUPUserPresence internalUserPresence = (AUPUserPresence)a_userPresence;
                if (internalUserPresence.RemoveWorkstation(a_workstation, true))
                {
                    ret = true;
                }
            }
            else
            {
                // so, we need to search through all pb-Objects to
                // find out which contains the workstation to remove
                lock (m_userPresenceCol.SyncRoot)
                {
                    foreach (AUPUserPresence internalUserPresence in m_userPresenceCol.Values)
                    {
                        if (internalUserPresence != null)
                        {
                            if (internalUserPresence.RemoveWorkstation(a_workstation, true))
                            {
                                // get out of loop and indicate change
                                ret = true;
                                break;
                            }
                        }
                    }
                }
            }
        }
        catch(Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.RemoveWorkstation", e);
        }
        return ret;
    }

    /// <summary>
    /// Releases a user's presence object under the system token. GetUserPresence is called with the
    /// deleted flag, which also creates the object if it is not cached. The object is then removed
    /// from the cache before its schedule entry, so no other caller can fetch it while it is being
    /// freed. Nothing happens after Deinit; errors are logged, and the token is always popped.
    /// </summary>
    public void FreeUserResources(ATGuid a_userGuid)
    {
        ATAuthenticationServices.PushSystemToken();
        try
        {
            bool isUserDeleted = true; // [ALE-4544],[[AE450_1]][AE457_1]

            AUPUserPresence presence = GetUserPresence(a_userGuid, isUserDeleted) as AUPUserPresence; // [ALE-4544],[[AE450_1]][AE457_1]
            if (presence != null)
            {
                lock (m_userPresenceCol.SyncRoot)
                {
                    // first of all remove us from the locally cached list so noone
                    // else will be able to get us
                    m_userPresenceCol.Remove(a_userGuid);
                }
                // FindCycleInfo takes the same lock again; Monitor locks are reentrant, so this
                // nesting is allowed.
                lock (m_updateCyclesList.SyncRoot)
                {
                    UpdateCycleInfo info = FindCycleInfo(a_userGuid);
                    if (info != null)
                        m_updateCyclesList.Remove(info);
                }
                // it is removed from the hashtable, it is no more
                // referenced, the gc will free the object nearly instantly.
                presence.FreeUserResources(a_userGuid);
                Log.Module.LOG_DEBUGHIGH("FreeUserRessources", "AUPUserPresenceObject für UserGuid " + a_userGuid.ToString() + " gelöscht.");
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.FreeUserResources", new ATFormatString("{0}\r\n{1}", ResX.Ids_FreeUserResourcesError(a_userGuid.ToString()), e.ToString()));
        }
        finally
        {
            ATAuthenticationServices.PopAuthenticationToken();
        }
    }

    public bool AwayFeaturesEnabled
    {
        get
        {
            return m_awayFeaturesEnabled;
        }
        set
        {
            // The feature switches come only from UserPresence.xml, and setting them throws
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }

    public bool AgentFeaturesEnabled
    {
        get
        {
            return m_agentFeaturesEnabled;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public AUPResourceInfo ResourceInfo
    {
        get
        {
            // Always reports false, a UTC DateTime.MinValue and an empty string. The setter
            // throws.
            return new AUPResourceInfo(false, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), "");
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public ATGuid StdSignedOffStatusGuid
    {
        get
        {
            // The first status in the list that carries the IsStdSignedOff flag is cached. With
            // none, ApplicationException is thrown on every call until such a status exists. The
            // other standard getters below follow the same rule with their own flag.
            if(m_standardSignedOffGuid.IsEmptyGuid)
            {
                AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdSignedOff);
                if(status == null)
                {
                    throw new ApplicationException("StdSignedOffStatusGuid not found");
                }
                m_standardSignedOffGuid = status.StatusGuid;            
            }
            return m_standardSignedOffGuid;
        }
    }

    public ATGuid StdAwayStatusGuid
    {
        get
        {            
            if(m_standardAwayGuid.IsEmptyGuid)
            {
                AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdAway);
                if(status == null)
                {
                    throw new ApplicationException("StdAwayStatusGuid not found");
                }
                m_standardAwayGuid = status.StatusGuid;                            
            }
            return m_standardAwayGuid;
        }
    }

    public ATGuid StdSignedOnStatusGuid
    {
        get
        {            
            if(m_standardSignedOnGuid.IsEmptyGuid)
            {
                AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdSignedOn);
                if(status == null)
                {
                    throw new ApplicationException("StdSignedOnStatusGuid not found");
                }
                m_standardSignedOnGuid = status.StatusGuid;                            
            }
            return m_standardSignedOnGuid;
        }
    }

    public ATGuid StdBookedStatusGuid
    {
        get
        {            
            if (m_standardBookedGuid.IsEmptyGuid)
            {
                AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdBooked);
                if(status == null)
                {
                    throw new ApplicationException("StdBookedStatusGuid not found");
                }
                m_standardBookedGuid = status.StatusGuid;                
            }
            return m_standardBookedGuid;
        }
    }

    public ATGuid StdDontDisturbStatusGuid
    {
        get
        {            
            if(m_standardDontDisturbGuid.IsEmptyGuid)
            {
                AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdDontDisturb);
                if(status == null)
                {
                    throw new ApplicationException("StdDontDisturbStatusGuid not found");
                }
                m_standardDontDisturbGuid = status.StatusGuid;                            
            }
            return m_standardDontDisturbGuid;
        }
    }

	public ATGuid StdPauseStatusGuid
	{
		get
		{            
			if(m_standardPauseGuid.IsEmptyGuid)
			{
				AUPAppointmentStatus status = FindStatus(AUPStatusFlags.IsStdPause);
				if(status == null)
				{
					throw new ApplicationException("StdPauseStatusGuid not found");
				}
				m_standardPauseGuid = status.StatusGuid;                            
			}
			return m_standardPauseGuid;
		}
	}

	public ATGuid StdHolidayStatusGuid
	{
		get
		{            
			return m_standardHolidayGuid;
		}
	}

    public ATGuid StdSickStatusGuid
    {
        get
        {
            return m_standardSickGuid;
        }
    }

	/// <summary> Checks for a user if an AppointmentStatus concerning CTI NextCallAction is active for given time.
	/// If YES (AK = TRUE) the user time (datetime) will calculated which depends to abcenence.
	/// 
	/// </summary>
	/// <param name="a_userGuid"> user guid to be checked </param>
	/// <param name="a_filterAppointmentStatus"> 1 to n status guids which should be checked on a user </param>
	/// <param name="a_dtCallUTC"> the date time UTC for which the validation will occur </param>
	/// <param name="a_dtBackUTC"> the first result UTC date time when user return from appointment status or date time MaxValue for unknown / infinity appointment </param>
	/// <param name="a_dtBackFirstUTC"> a conclusive date time when status of the user change to one without any filter status </param>
	/// <param name="a_dtBackConcatUTC"> a conclusive date time when status of the user change to another filter status </param>
	/// <returns> TRUE if the user has appointment with status in a filter, FALSE if no filter result </returns>
	public bool CheckUserStatusAndGetDateTimeBack(ATGuid a_userGuid, ATStringCollection a_filterAppointmentStatus, DateTime a_dtCallUTC, out DateTime a_dtBackUTC, out DateTime a_dtBackFirstUTC, out DateTime a_dtBackConcatUTC)
	{
		// All three outputs start at DateTime.MaxValue and keep that value on every early false
		// return.
		a_dtBackUTC = DateTime.MaxValue;
		a_dtBackFirstUTC = DateTime.MaxValue;
		a_dtBackConcatUTC = DateTime.MaxValue;

	    // check valid dtCallUTC (not too old)
	    if(a_dtCallUTC == DateTime.MaxValue || a_dtCallUTC.CompareTo(DateTime.UtcNow.AddMinutes(-1)) <= 0)
	    {
	        // invalid dtCallUTC -> return false, but no exception
	        return false;
	    }

        // Example: with the clock at 12:00:00, a call time of 11:59:30 passes the check above. A
        // call time of 11:59:00 or earlier, or DateTime.MaxValue, returns false.
        try
        {
            AUPUserPresence userPresence = null;
            lock (m_userPresenceCol.SyncRoot)
            {
                // A user without a cached presence object, or without appointments, gives true
                // only when no filter was passed, and the outputs stay at MaxValue.
                if (!m_userPresenceCol.ContainsKey(a_userGuid))
                {
                    // no clear realtime information about dnd
                    return a_filterAppointmentStatus == null; 
                }

                userPresence = m_userPresenceCol[a_userGuid] as AUPUserPresence; 
            }

            // The appointment collection is fetched once and used for every calculation below.
            AUPAppointmentCollection appointments = userPresence.Appointments;
            if(appointments.Count == 0)
            {
                // no clear realtime information about dnd
                return a_filterAppointmentStatus == null;
            }

            // Without a filter any user reaches the time calculation. With a filter, an active
            // appointment with a filtered status at the call time is required first.
            if (a_filterAppointmentStatus != null)
            {
                bool notificationConditionFound = false;

                if (!m_ignorePermanentStatusesForVoiceMailEnabled)
                {
                    // if one appointment with filter status is active, return true, else false
                    foreach (AUPAppointment appointment in appointments)
                    {
                        // Every matching appointment is checked; the flag only records that at
                        // least one exists.
                        if (appointment.ValidityPeriod.IsDateIncluded(a_dtCallUTC) && appointment.Active == true)
                        {
                            if (a_filterAppointmentStatus.Contains(appointment.StatusGuid.ToString()))
                            {
                                // notification condition found
                                notificationConditionFound = true;
                            }
                        }
                    }
                }
                else
                {
                    // there exists a status different from SignedOn or SignedOff?
                    bool customStatusFound = false;

                    // Alternative rule: first note whether any active status other than SignedOn
                    // and SignedOff exists. A filtered SignedOn or SignedOff appointment then
                    // counts only when no such status exists, while any other filtered status
                    // counts at once. Example: the filter holds only SignedOn, and SignedOn and a
                    // third status are both active. SignedOn is skipped, so the method returns
                    // false.
                    foreach (AUPAppointment appointment in appointments)
                    {
                        if (appointment.ValidityPeriod.IsDateIncluded(a_dtCallUTC) && appointment.Active == true)
                        {
                            if (appointment.StatusGuid != this.StdSignedOnStatusGuid
                                && appointment.StatusGuid != this.StdSignedOffStatusGuid)
                            {
                                // custom status found
                                customStatusFound = true;
                                break;
                            }
                        }
                    }

                    // if one appointment with filter status is active, return true, else false
                    foreach (AUPAppointment appointment in appointments)
                    {
                        if (appointment.ValidityPeriod.IsDateIncluded(a_dtCallUTC) && appointment.Active == true)
                        {
                            if (a_filterAppointmentStatus.Contains(appointment.StatusGuid.ToString()))
                            {
                                if (appointment.StatusGuid == this.StdSignedOnStatusGuid
                                    || appointment.StatusGuid == this.StdSignedOffStatusGuid)
                                {
                                    if (customStatusFound)
                                    {
                                        // another status is active -> ignorieren
                                        continue;
                                    }
                                    else
                                    {
                                        // notification condition found
                                        notificationConditionFound = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // notification condition found
                                    notificationConditionFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!notificationConditionFound)
                {
                    // no notification condition found
                    return false;
                }
            }

			// get first result UTC date time
			DateTime dt = a_dtCallUTC;
			// Chains end times. Starting from the call time, the latest end among the appointments
			// active at that moment becomes the next probe time, so overlapping or back-to-back
			// appointments extend the result. The loop stops when a step returns the value already
			// stored, which keeps that value, or returns DateTime.MaxValue, which then becomes the
			// result.
			do
			{
				dt = GetNextEndTime(dt, appointments);
                // Catch the (improbable) case, that both dates have the same value and so no new next end time is determinable
                if (a_dtBackUTC == dt) break; //ALE-2789 (if latest end time of appointment is the same as the latest ValidFrom part of pattern guid)
                a_dtBackUTC = dt;
			}
            while (a_dtBackUTC != DateTime.MaxValue);

			// Latest end among the filtered appointments active at the call time, without
			// chaining.
			a_dtBackFirstUTC = GetBackFirst(a_dtCallUTC, appointments, a_filterAppointmentStatus);

			// get second result UTC date time
			DateTime dtBackConcat = a_dtCallUTC;
			// Same chaining as above, but only through appointments whose status is in the filter,
			// or, without a filter, through all except SignedOn and SignedOff.
			do
			{
				dtBackConcat = GetBackConcat(dtBackConcat, appointments, a_filterAppointmentStatus);
                // Catch the (improbable) case, that both dates have the same value and so no new next end time is determinable
				if (a_dtBackConcatUTC == dtBackConcat) break;
				a_dtBackConcatUTC = dtBackConcat;
			}
            while (a_dtBackConcatUTC != DateTime.MaxValue);

		    // return over value
		    return true;
		}
	    catch(Exception err)
	    {
	        // Errors, such as a missing standard status, return false and leave the outputs as far
	        // as they were set.
	        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckUserStatusAndGetDateTimeBack", err);
	        return false;
	    }
	}

    /// <summary>
    /// Writes agent login or logoff actions into the user's patterns according to the client
    /// template settings of the CTI or TeamDesk section. Returns true when at least one pattern
    /// changed. Returns null when no setting asks for a change or no pattern differed. Returns
    /// false for a CTI call without an agent id and on any error, including an unknown provider
    /// name or user.
    /// </summary>
    public bool? AutoConfigProfileAgentData(ATGuid a_userGuid, string a_agentProvider, string a_agentId = null, string a_agentPwd = null)
    {
        try
        {
            if (string.IsNullOrEmpty(a_agentProvider))
            {
                throw new ArgumentNullException(nameof(a_agentProvider));
            }

            if (!s_translateAgentProvider.TryGetValue(a_agentProvider, out var agentProvider))
            {
                throw new ArgumentOutOfRangeException(nameof(a_agentProvider), $"Invalid agent provider '{a_agentProvider}'.");
            }

            // TeamDesk and CallCenter both read the TeamDesk section.
            var section = (agentProvider == Telephony.AgentProvider.CTI) ? "CTI" : "TeamDesk";

            // get user settings default via client template of a user
            var (_, settingsDefault) = Services.ClientConfigSrvManager.GetClientTemplateForUser(a_userGuid);

            var autoLogin = GetBool(settingsDefault, $"{section}.AutoLogin", false);
            // When the template lacks the key, AutoLogoff defaults to true for the TeamDesk
            // section and to false for CTI.
            var autoLogoff = GetBool(settingsDefault, $"{section}.AutoLogoff", section == "TeamDesk");
            var autoLogoffFlags = GetInt(settingsDefault, $"{section}.AutoLogoffFlags", 0); // (0x0001 = Away, 0x0002 = Break/Away/...)

            if (agentProvider == Telephony.AgentProvider.CTI && a_agentId == null)
            {
                Log.Module.LOG_WARNING(ATLogEventType.Warning, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.AutoConfigProfileAgentData", $"AutoConfig for {agentProvider} with missing AgentId not possible");
                return false;
            }

            // CallCenter agents store no id or PIN, so the patterns below get empty strings.
            if (agentProvider == Telephony.AgentProvider.CallCenter)
            {
                a_agentId = null;
                a_agentPwd = null;
            }

            // Example: AutoLogin false, AutoLogoff false and AutoLogoffFlags 2 still enter here,
            // because bit 0x0002 lies in mask 0x0003, and only Pause patterns are changed. With
            // all three off, nothing is touched and null is returned.
            if (autoLogin || autoLogoff || (autoLogoffFlags & 0x0003) != 0)
            {
                // The pattern updates run under the system token, which the finally pops again
                // even on return.
                ATAuthenticationServices.PushSystemToken();
                try
                {
                    var userPresence = GetUserPresence(a_userGuid) as AUPUserPresence;
                    if (userPresence == null)
                    {
                        throw new ArgumentOutOfRangeException(nameof(a_userGuid), $"Invalid user guid '{a_userGuid}'.");
                    }

                    // The active agent provider is switched before any pattern is edited, even if
                    // no pattern changes afterwards.
                    Telephony.SetActiveAgentProvider(a_userGuid, agentProvider);

                    AUPAppointmentPattern pattern;
                    AUPAgentState currentEvent;
                    bool? result = null;

                    if (autoLogoff)
                    {
                        pattern = userPresence.GetDefaultAppointmentPattern(this.StdSignedOffStatusGuid);
                        if (pattern != null)
                        {
                            // A pattern without agent-state data starts from a new AgentState
                            // object.
                            currentEvent = pattern.GetData(AUPAppointmentDataType.AgentState) as AUPAgentState
                                           ?? AUPAppointmentData.CreateData("AgentState") as AUPAgentState;

                            // create new event
                            AUPAgentState newEvent = currentEvent.Clone() as AUPAgentState;
                            newEvent.Enabled = true;
                            newEvent.AgentStateAction = AUPAgentStateAction.Logoff;
                            newEvent.AgentID = a_agentId ?? string.Empty;
                            newEvent.AgentPIN = a_agentPwd ?? string.Empty;

                            // The pattern is written back only when the new data differs, so
                            // repeating a call with the same values changes nothing and leaves the
                            // result null.
                            if (!newEvent.CompareContent(currentEvent))
                            {
                                pattern.SetData(newEvent);
                                userPresence.UpdateAppointmentPattern(pattern);

                                Log.Module.TRACE($"Presence-AutoLogoff: Pattern {pattern.AppointmentPatternGuid} of user '{userPresence.UserName}' changed");

                                result = true;
                            }
                        }
                    }

                    if (autoLogin)
                    {
                        pattern = userPresence.GetDefaultAppointmentPattern(this.StdSignedOnStatusGuid);
                        if (pattern != null)
                        {
                            currentEvent = pattern.GetData(AUPAppointmentDataType.AgentState) as AUPAgentState;
                            if (currentEvent == null)
                            {
                                currentEvent = AUPAppointmentData.CreateData("AgentState") as AUPAgentState;
                            }

                            // create new event
                            AUPAgentState newEvent = currentEvent.Clone() as AUPAgentState;
                            newEvent.Enabled = true;
                            newEvent.AgentStateAction = AUPAgentStateAction.Login;
                            newEvent.AgentID = a_agentId ?? string.Empty;
                            newEvent.AgentPIN = a_agentPwd ?? string.Empty;

                            if (!newEvent.CompareContent(currentEvent))
                            {
                                pattern.SetData(newEvent);
                                userPresence.UpdateAppointmentPattern(pattern);
                                Log.Module.TRACE($"Presence-AutoLogin: Pattern {pattern.AppointmentPatternGuid} of user '{userPresence.UserName}' changed");
                                result = true;
                            }
                        }
                    }

                    // Bit 0x0001 adds a logoff action to the default Away pattern.
                    if ((autoLogoffFlags & 0x0001) != 0)
                    {
                        pattern = userPresence.GetDefaultAppointmentPattern(this.StdAwayStatusGuid);
                        if (pattern != null)
                        {
                            currentEvent = pattern.GetData(AUPAppointmentDataType.AgentState) as AUPAgentState;
                            if (currentEvent == null)
                            {
                                currentEvent = AUPAppointmentData.CreateData("AgentState") as AUPAgentState;
                            }

                            // create new event
                            AUPAgentState newEvent = currentEvent.Clone() as AUPAgentState;
                            newEvent.Enabled = true;
                            newEvent.AgentStateAction = AUPAgentStateAction.Logoff;
                            newEvent.AgentID = a_agentId ?? string.Empty;
                            newEvent.AgentPIN = a_agentPwd ?? string.Empty;

                            if (!newEvent.CompareContent(currentEvent))
                            {
                                pattern.SetData(newEvent);
                                userPresence.UpdateAppointmentPattern(pattern);
                                Log.Module.TRACE($"Presence-AutoLogoff(AutoAway): Pattern {pattern.AppointmentPatternGuid} of user '{userPresence.UserName}' changed");
                                result = true;
                            }
                        }
                    }

                    // Bit 0x0002 adds a logoff action to every pattern with the Pause status, not
                    // just the default one.
                    if ((autoLogoffFlags & 0x0002) != 0)
                    {
                        foreach (var pers in userPresence.AppointmentPatterns)
                        {
                            pattern = pers as AUPAppointmentPattern;
                            if (pattern != null && pattern.StatusGuid == this.StdPauseStatusGuid)
                            {
                                currentEvent = pattern.GetData(AUPAppointmentDataType.AgentState) as AUPAgentState;
                                if (currentEvent == null)
                                {
                                    currentEvent = AUPAppointmentData.CreateData("AgentState") as AUPAgentState;
                                }

                                // create new event
                                AUPAgentState newEvent = currentEvent.Clone() as AUPAgentState;
                                newEvent.Enabled = true;
                                newEvent.AgentStateAction = AUPAgentStateAction.Logoff;
                                newEvent.AgentID = a_agentId ?? string.Empty;
                                newEvent.AgentPIN = a_agentPwd ?? string.Empty;

                                if (!newEvent.CompareContent(currentEvent))
                                {
                                    pattern.SetData(newEvent);
                                    userPresence.UpdateAppointmentPattern(pattern);
                                    Log.Module.TRACE($"Presence-AutoLogoff(Break/Away/...): Pattern {pattern.AppointmentPatternGuid} of user '{userPresence.UserName}' changed");
                                    result = true;
                                }
                            }
                        }
                    }

                    return result;
                }
                finally
                {
                    ATAuthenticationServices.PopAuthenticationToken();
                }
            }
        }
        catch (Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.AutoConfigProfileAgentData", e);
            return false;
        }

        // Reached when none of the three settings asks for a change.
        return null;
    }

	/// <summary> get the date time value of next end time that regards to past datetime a_curDT </summary>
	/// <param name="a_curDT"> current date time datatype </param> 
	/// <param name="a_appointments"> all appointments of a user, that were filtered by a_curDT before </param> 
	private DateTime GetNextEndTime(DateTime a_curDT, AUPAppointmentCollection a_appointments)
	{
		// Returns the latest end among the active appointments valid at a_curDT, skipping SignedOn
		// and SignedOff. With none, or only unreadable end times, it returns DateTime.MaxValue.
		// Example: at 10:00, with two other active statuses valid from 09:00 to 11:00 and from
		// 09:30 to 10:30, the result is 11:00.
		DateTime maxDT = DateTime.MinValue;
		foreach (AUPAppointment appointment in a_appointments)
		{
			try
			{
				if (appointment.ValidityPeriod.IsDateIncluded(a_curDT) && appointment.Active == true)
				{   // ignore StdSignedOffStatusGuid to be not in notification (IDS_IGNOREAPPOINTMENT = Also Ignore StdSignedOffStatus)
					if (appointment.StatusGuid == this.StdSignedOnStatusGuid || appointment.StatusGuid == this.StdSignedOffStatusGuid)
						continue;

				    // is its validity greater -> replace then maxDT with that datetime
				    if (maxDT.CompareTo(appointment.ValidityPeriod.EndTime) < 0)
				    {
						maxDT = appointment.ValidityPeriod.EndTime;
				    }
				}
			}
			catch { } // end datetime was improper (like 0.0.0000)
		}

		// if value was not changes so set it to maxvalue (infinity datetime)
		if(maxDT == DateTime.MinValue) { maxDT = DateTime.MaxValue; }
		return maxDT;
	}

    /// <summary> get the date time value of latest end time that regard an empty a_filterAppointmentStatus
	/// or contains the End time of first found status of the appointment </summary>
    /// <param name="a_dtCallUTC"> current date time datatype </param> 
    /// <param name="a_appointments"> all appointments of a user, that were filtered by a_curDT before </param> 
    /// <param name="a_filterAppointmentStatus"> 1 to n status guids which should be checked on a user </param>
	private DateTime GetBackFirst(DateTime a_dtCallUTC, AUPAppointmentCollection a_appointments, ATStringCollection a_filterAppointmentStatus)
	{
		// Same maximum as GetNextEndTime, but with a filter only appointments whose status is in
		// it count. Without a filter, SignedOn and SignedOff are skipped.
		DateTime maxDT = DateTime.MinValue;
		foreach (AUPAppointment appointment in a_appointments)
		{
			try
			{
				if (appointment.ValidityPeriod.IsDateIncluded(a_dtCallUTC) && appointment.Active == true)
				{
					// ignore StdSignedOffStatusGuid to be not in notification
					if (a_filterAppointmentStatus == null)
					{
						if (appointment.StatusGuid == this.StdSignedOnStatusGuid || appointment.StatusGuid == this.StdSignedOffStatusGuid)
							continue;
					}
					else if (!a_filterAppointmentStatus.Contains(appointment.StatusGuid.ToString())) // else check if appointment.StatusGuid is in Filter
							continue;

					// is its validity greater -> replace then maxDT with that datetime
					if (maxDT.CompareTo(appointment.ValidityPeriod.EndTime) < 0)
					{
						maxDT = appointment.ValidityPeriod.EndTime;
					}
				}
			}
			catch { } // end datetime was improper (like 0.0.0000)
		}

		// if value was not changes so set it to maxvalue (infinity datetime)
		if (maxDT == DateTime.MinValue) { maxDT = DateTime.MaxValue; }
		return maxDT;
	}

	private DateTime GetBackConcat(DateTime a_dtCallUTC, AUPAppointmentCollection a_appointments, ATStringCollection a_filterAppointmentStatus)
	{
		// Same computation as GetBackFirst. CheckUserStatusAndGetDateTimeBack calls it again with
		// each previous result to follow a chain of filtered appointments.
		DateTime maxDT = DateTime.MinValue;
		foreach (AUPAppointment appointment in a_appointments)
		{
			try
			{
				if (appointment.ValidityPeriod.IsDateIncluded(a_dtCallUTC) && appointment.Active == true)
				{
					// ignore StdSignedOffStatusGuid to be not in notification
					if (a_filterAppointmentStatus == null)
					{
						if (appointment.StatusGuid == this.StdSignedOnStatusGuid || appointment.StatusGuid == this.StdSignedOffStatusGuid)
							continue;
					}
					else if (!a_filterAppointmentStatus.Contains(appointment.StatusGuid.ToString())) // else check if appointment.StatusGuid is in Filter
						continue;

					// is its validity greater -> replace then maxDT with that datetime
					if (maxDT.CompareTo(appointment.ValidityPeriod.EndTime) < 0)
					{
						maxDT = appointment.ValidityPeriod.EndTime;
					}
				}
			}
			catch { } // end datetime was improper (like 0.0.0000)
		}

		// if value was not changes so set it to maxvalue (infinity datetime)
		if (maxDT == DateTime.MinValue) { maxDT = DateTime.MaxValue; }
		return maxDT;
	}
	/// <summary>
    /// Fill hashtable with status list
    /// </summary>
    private Hashtable ReadAppointmentStatusListFromXML()
    {
        // Reads only the first statuslist inside the first configuration element of
        // UserPresence.xml in the application base directory. Returns null when the file cannot be
        // read or is malformed, when it has no statuslist, or when a status in it fails to parse.
        // A null XmlResolver stops external resources from being fetched during parsing.
        Hashtable htReturn = null;
        XmlTextReader config = null;
        try
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserPresence.xml");

		    // [ALE-1079]: no exception cause file must be contained
	        //    SERIOUS: this is not the correct place to extract the ProfileNames because this function
	        //             has nothing to do with the appointment status list, but this restructuration
	        //             is a hard job at this time. All you should remember that this search is getting slower
	        //             and slower the less you do the restructuration, but obviously it does the job for now.
            config = new XmlTextReader(fileName);
            config.XmlResolver = null;
            while(config.Read())
            {
                if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "configuration")
                {
                    while(config.Read())
                    {
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "statuslist")
                        {
							htReturn = ReadAppointmentStatusList(config);
                            break;
                        }
                    }
                    break;
                }
            }
        }
        catch(Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices", new ATFormatString("{0}\r\n{1}", ResX.Ids_ReadAppointmentStatusListFromXMLError, e.ToString()));
            return null;
        }
        finally
        {
            if (config != null)
            {
                config.Close();
            }
            config = null;
        }
        return htReturn;
    }

	/// <summary> Read a AppointmentStatusList from the xml </summary>   
	private Hashtable ReadAppointmentStatusList(XmlTextReader config)
	{
		// Forward-only parser, starting with the reader positioned at statuslist. The attributes
		// of a status element and the names of a names element go into local variables, and the
		// status object is built when the status end tag arrives. Only the show guids and profile
		// names are reset after each status. Flags, icon, active, deletable, durations, index and
		// names keep the previous status's values when a later status omits them. A repeated id
		// makes Hashtable.Add throw, which the caller turns into a null list.
		Hashtable htReturn = new System.Collections.Hashtable();

		// data
		ATGuid statusGuid;
        statusGuid = new ATGuid();
        AUPStatusFlags flags = AUPStatusFlags.None;
        byte iconId = 0;
        bool active = false;
        bool deletable = false;
		AUPStatusDurations durations = AUPStatusDurations.None;
		int orderIndex = -1;
		Hashtable htNames = new Hashtable();
		ATGuid showGuidTeam = ATGuid.EmptyGuid();
		ATGuid showGuidCommon = ATGuid.EmptyGuid();
		List<StringDictionary> profileNames = new List<StringDictionary>(); // ALE-2535 ALE-1079

		while(config.Read())
		{
			if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "status")
			{
				while(config.MoveToNextAttribute())
				{
					switch(config.Name.ToLower())
					{
						case "id":
                            // A status without an id attribute reuses the previous status's guid.
                            statusGuid = new ATGuid(config.Value);
							break;

						case "flags":
							flags = (AUPStatusFlags) Convert.ToInt32(config.Value);
							break;
							
						case "iconid":
                            iconId = Convert.ToByte(config.Value);
							break;
							
						case "active":
							if(config.Value.ToLower() == "true")
							{
                                active = true;
							}
							else
							{
                                active = false;
							}
							break;
							
						case "deletable":
							if(config.Value.ToLower() == "true")
							{
                                deletable = true;
							}
							else
							{
                                deletable = false;
							}
							break;

						case "durations":
                            // Durations are parsed as an unsigned 64-bit number.
                            durations = (AUPStatusDurations) Convert.ToUInt64(config.Value);
							break;

						case "index":
                            orderIndex = Convert.ToInt32(config.Value);
							break;
					}
				}
			}
			// get translated states
			else if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "names")
			{
				htNames = new System.Collections.Hashtable();
				while(config.Read())
				{
					if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "name")
					{
						string languageId = string.Empty;
                        string name = string.Empty;

						while(config.MoveToNextAttribute())
						{
							if(config.Name.ToLower() == "languageid")
							{
								languageId = config.Value;
							}
							else if(config.Name.ToLower() == "value")
							{
                                name = config.Value;
							}
						}
						// A name without a languageid is stored under the empty string, and a
						// repeated language id overwrites the earlier name.
						htNames[languageId] = name;
					}
					else if(config.Name.ToLower() == "names" && config.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
			else if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "teamstatus")
			{
				while(config.MoveToNextAttribute())
				{
					if(config.Name.ToLower() == "showid")
					{
						string showid = config.Value;
						if(!string.IsNullOrEmpty(showid))
						{
							showGuidTeam = new ATGuid(showid);
						}
					}
				}
			}
			else if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "commonstatus")
			{
				while(config.MoveToNextAttribute())
				{
					if(config.Name.ToLower() == "showid")
					{
						string showid = config.Value;
						if(!string.IsNullOrEmpty(showid))
						{
							showGuidCommon = new ATGuid(showid);
						}
					}
				}
			}
			// alternative Bezeichnungen für den StdPauseStatus: ALE-2535 ALE-1079
			else if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "profilelist")
			{
				while(config.Read())
				{
					if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "profile")
					{
						StringDictionary profile = new StringDictionary();
						while(config.Read())
						{
							if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "name")
							{
								string languageId = string.Empty;
								string name = string.Empty;

								while(config.MoveToNextAttribute())
								{
									if(config.Name.ToLower() == "languageid")
									{
										languageId = config.Value;
									}
									else if(config.Name.ToLower() == "value")
									{
										name = config.Value;
									}
								}
								// These profile names are collected per status and passed into the
								// status object. The separate static table is built by
								// ReadProfileNamesFromXml.
								profile[languageId] = name;
							}
							else if(config.Name.ToLower() == "profile" && config.NodeType == XmlNodeType.EndElement)
							{
								profileNames.Add(profile);
								break;
							}
						}
					}
					else if(config.Name.ToLower() == "profilelist" && config.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
			else if(config.Name.ToLower() == "status" && config.NodeType == XmlNodeType.EndElement)
			{
				// erzeuge neues Status-Objekt und fülle Hashtable
				{
					AUPAppointmentStatus status = new AUPAppointmentStatus(statusGuid, deletable, active, iconId, flags, htNames, durations, orderIndex, true, showGuidTeam, showGuidCommon, profileNames);
					htReturn.Add(statusGuid, status);

					// in example only one show guid can set
					showGuidTeam = ATGuid.EmptyGuid();
					showGuidCommon = ATGuid.EmptyGuid();

					// alternative Bezeichnungen für den StdPauseStatus: ALE-2535 ALE-1079
					profileNames = new List<StringDictionary>();
				}
			}
			else if(config.Name.ToLower() == "statuslist" && config.NodeType == XmlNodeType.EndElement)
			{
				break;
			}
		}

		return htReturn;
	}

    /// <summary>
    /// Reads the service settings from the first configuration element of UserPresence.xml. Each
    /// recognized child element sets its fields, and fields for missing elements keep their current
    /// values. A parse error, such as a non-numeric attribute, jumps to the catch, which sets the
    /// keep-alive default, while the fields already read keep their new values.
    /// </summary>
    private void ReadSettings()
    {
        bool keepAliveFound = false;
        bool enabled = false;
        TimeSpan lifeTime = new TimeSpan(0);
        XmlTextReader config = null;
        try
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserPresence.xml");
            config = new XmlTextReader(fileName);
            config.XmlResolver = null;
            while(config.Read())
            {
                if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "configuration")
                {
                    while(config.Read())
                    {
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "keepaliveinfo")
                        {
                            keepAliveFound = true;
                            while(config.MoveToNextAttribute())
                            {
                                switch(config.Name.ToLower())
                                {
                                    case "enabled":
                                        // Only the literal true, in any case, enables keep-alive;
                                        // any other value leaves it disabled.
                                        if(config.Value.ToLower() == "true")
                                            enabled = true;
                                        break;

                                    case "livetime":
                                        // livetime is given in whole minutes. Example: 5 gives a
                                        // five-minute lifetime and a timer interval of 300000 ms.
                                        lifeTime = TimeSpan.FromMinutes(Convert.ToInt32(config.Value));
                                        break;
                                }
                            }
                        }
                        else
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "agentfeatures")
                        {
                            while(config.MoveToNextAttribute())
                            {
                                if(config.Name.ToLower() == "enabled")
                                {
                                    // A value other than true or false leaves the current setting
                                    // unchanged.
                                    if(config.Value.ToLower() == "true")
                                    {
                                        m_agentFeaturesEnabled = true;
                                    }
                                    else if(config.Value.ToLower() == "false")
                                    {
                                        m_agentFeaturesEnabled = false;
                                    }
                                }
                            }
                        }
                        else
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "awayfeatures")
                        {
                            while(config.MoveToNextAttribute())
                            {
                                if(config.Name.ToLower() == "enabled")
                                {
                                    if(config.Value.ToLower() == "true")
                                    {
                                        m_awayFeaturesEnabled = true;
                                    }
                                    else if(config.Value.ToLower() == "false")
                                    {
                                        m_awayFeaturesEnabled = false;
                                    }
                                }
                            }
                        }
                        else
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "nextappointmenttimefilter")
                        {
                            while(config.MoveToNextAttribute())
                            {
                                if(config.Name.ToLower() == "numberofdays")
                                {
                                    m_numberOfDays = Convert.ToInt32(config.Value);
                                }
                            }
                        }
                        else if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "telephony")
                        {
                            // Read telephony settings
                            while (config.MoveToNextAttribute())
                            {
                                switch (config.Name.ToLower())
                                {
                                    case "delayactivate":
                                        m_delayActivate = Convert.ToInt64(config.Value);
                                        break;
                                    case "mindiffbetweenactivate":
                                        m_diffBetweenActivate = Convert.ToInt64(config.Value);
                                        break;
                                    case "timeoutdata":
                                        m_timeoutData = Convert.ToInt64(config.Value);
                                        break;
                                    case "enablebatchactivate":
                                        // Convert.ToBoolean accepts only true or false, in any
                                        // case, and throws otherwise, which ends the whole read.
                                        m_enableBatchActivate = Convert.ToBoolean(config.Value);
                                        break;
                                    case "optimized":
                                        m_telephonyOptimized = Convert.ToBoolean(config.Value);
                                        break;
                                }
                            }
                        }
                        else if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "ignorepermanentstatusesforvoicemail")
                        {
                            while (config.MoveToNextAttribute())
                            {
                                if (config.Name.ToLower() == "enabled")
                                {
                                    if (config.Value.ToLower() == "true")
                                    {
                                        this.m_ignorePermanentStatusesForVoiceMailEnabled = true;
                                    }
                                    else if (config.Value.ToLower() == "false")
                                    {
                                        this.m_ignorePermanentStatusesForVoiceMailEnabled = false;
                                    }
                                }
                            }
                        }
                        else if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "dataprocessor")
                        {
                            while (config.MoveToNextAttribute())
                            {
                                switch (config.Name.ToLower())
                                {
                                    case "datarollbackflags":
                                        m_dataRollbackFlags = Convert.ToInt64(config.Value);
                                        break;
                                }
                            }
                        }
                        else if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "module")
                        {
                            while (config.MoveToNextAttribute())
                            {
                                switch (config.Name.ToLower())
                                {
                                    case "parallelload":
                                        m_parallelLoad = Convert.ToInt32(config.Value);
                                        break;
                                }
                            }
                        }
                    }
                    break;
                }
            }

            // When keep-alive is missing from the file or the file cannot be read, it is enabled
            // with a one-minute lifetime; a missing or zero lifetime is one minute too.
            if(keepAliveFound)
            {
                m_keepAliveInfo = new AUPKeepAliveInfo(enabled, lifeTime > TimeSpan.Zero ? lifeTime : TimeSpan.FromMinutes(1));
            }
            else // if not defined use default !!!
            {
                m_keepAliveInfo = new AUPKeepAliveInfo(true, TimeSpan.FromMinutes(1));
            }
        }
        catch(Exception)
        {
            m_keepAliveInfo = new AUPKeepAliveInfo(true, TimeSpan.FromMinutes(1));
        }
        finally
        {
            if (config != null)
            {
                config.Close();
            }
            config = null;
        }
    }

    #endregion

    #region Eventhandler

    /// <summary>
    /// Stops its own timer while it works, so runs never overlap, and deletes the expired
    /// keep-alives of every cached user. At the end it restarts the timer, unless Deinit has
    /// cleared the field. The authentication call context is cleared first, as Worker and the
    /// license handler also do.
    /// </summary>
    private void m_keepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        AuthenticationCallContext.DeleteContext();
        m_keepAliveTimer.Stop();
        try
        {
            if (this.KeepAliveInfo.Enabled)
            {
                // lock all pb objects for removing expired keepAlives
                List<AUPUserPresence> updateNeededList = new List<AUPUserPresence>();
                lock (m_userPresenceCol.SyncRoot)
                {
                    foreach (AUPUserPresence userPresence in m_userPresenceCol.Values)
                    {
                        if (userPresence != null)
                        {
                            if (userPresence.DeleteExpiredKeepAlive())
                            {
                                // at least one keepAlive is deleted
                                updateNeededList.Add(userPresence);
                            }
                        }
                    }
                }
                // we must do it here because of possible
                // deadlocks with the m_userPresenceCol.SyncRoot lock!!!
                if (updateNeededList.Count > 0)
                {
                    foreach (AUPUserPresence userPresence in updateNeededList)
                    {
                        userPresence.StartUpdateCycle();
                    }
                    
                }
            }
        }
        catch (Exception exc)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.m_keepAliveTimer_Elapsed", exc);
        }
        finally
        {
            m_keepAliveTimer?.Start();
        }
    }

    /// <summary>
    /// Same stop, run and restart pattern as the keep-alive handler. CheckAndCreateLicenseForAll
    /// catches its own errors, so the restart is reached.
    /// </summary>
    private void m_licenseTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        AuthenticationCallContext.DeleteContext();
        m_licenseTimer.Stop();
        CheckAndCreateLicenseForAll();
        m_licenseTimer.Start();
    }

    /// <summary>
    /// Calls CheckAndCreateLicense on every cached presence object while holding the cache lock.
    /// The first exception is logged and ends the pass.
    /// </summary>
    private void CheckAndCreateLicenseForAll()
    {
        try
        {
            lock (m_userPresenceCol.SyncRoot)
            {
                foreach (AUPUserPresence userPresence in m_userPresenceCol.Values)
                {
                    if (userPresence != null)
                    {
                        userPresence.CheckAndCreateLicense();
                    }
                }
            }
        }
        catch (Exception exc)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.CheckAndCreateLicenseForAll", exc);
        }
    }
    #endregion

    #region IntEvents

    /// <summary>
    /// Adds a status or config subscriber under m_cs. A delegate already in the invocation list by
    /// reference is not added again, and delegates of any other type are ignored.
    /// </summary>
    public override void RegisterEvent(Delegate a_delegate)
    {
        lock (m_cs)
        {
            if (a_delegate is AUPOnAppointmentStatusChangedEventHandler)
            {
                if (m_statusEvents != null)
                {
                    Delegate[] iList = m_statusEvents.GetInvocationList();
                    Log.Module.Assert(iList != null, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.RegisterEvent");
                    foreach (Delegate d in iList)
                    {
                        try
                        {
                            if (object.ReferenceEquals(d, a_delegate))
                                return;
                        }
                        catch { }
                    }
                }
                m_statusEvents += a_delegate as AUPOnAppointmentStatusChangedEventHandler;
            }
            else if (a_delegate is AUPOnConfigChangedEventHandler)
            {
                if (m_configEvents != null)
                {
                    Delegate[] iList = m_configEvents.GetInvocationList();
                    Log.Module.Assert(iList != null, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.RegisterEvent");
                    foreach (Delegate d in iList)
                    {
                        try { if (object.ReferenceEquals(d, a_delegate)) return; } catch { }
                    }
                }
                m_configEvents += a_delegate as AUPOnConfigChangedEventHandler;
            }
        }
    }

    /// <summary>
    /// Removes the delegate from the matching subscriber list; a delegate that is not in it leaves
    /// the list unchanged.
    /// </summary>
    public override void UnregisterEvent(Delegate a_delegate)
    {
        lock (m_cs)
        {
            if (a_delegate is AUPOnAppointmentStatusChangedEventHandler && m_statusEvents != null)
                m_statusEvents -= a_delegate as AUPOnAppointmentStatusChangedEventHandler;
            else if (a_delegate is AUPOnConfigChangedEventHandler && m_configEvents != null)
                m_configEvents -= a_delegate as AUPOnConfigChangedEventHandler;
        }
    }

    /// <summary>
    /// Client proxies per user. A list stays in the dictionary after its last proxy is removed, and
    /// the same proxy can be registered more than once. Every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<ATGuid, List<AUPClientProxy>> ClientProxys = new Dictionary<ATGuid, List<AUPClientProxy>>();

    public override void KeepAlive()
    {
        if (!m_inService)
        {
            // Throws once Deinit has started, telling callers that the service is no longer
            // available.
            throw new Exception();
        }
    }

    public void RegisterClientProxy(ATGuid a_user, AUPClientProxy a_proxy)
    {
        lock (this.ClientProxys)
        {
            if (!this.ClientProxys.TryGetValue(a_user, out var proxies))
            {
                proxies = new List<AUPClientProxy>();
                this.ClientProxys.Add(a_user, proxies);
            }
            proxies.Add(a_proxy);
        }
    }

    public void UnregisterClientProxy(ATGuid a_user, AUPClientProxy a_proxy)
    {
        lock (this.ClientProxys)
        {
            if (!this.ClientProxys.TryGetValue(a_user, out var proxies))
            {
                return;
            }
            // Removes only the first matching entry. An unknown user or proxy is ignored.
            proxies.Remove(a_proxy);
        }
    }

    /// <summary>
    /// For each user, the proxy list is copied under the lock and the proxies are called outside
    /// it, so a slow proxy callback does not block registration. An exception from any proxy is
    /// logged and ends the whole pass, including the remaining users.
    /// </summary>
    private void FireProxyOnStatusChanged(ATGuidCollection a_userGuids)
    {
        try
        {
            foreach (var user in a_userGuids)
            {
                List<AUPClientProxy> proxies;
                lock (this.ClientProxys)
                {
                    if (!this.ClientProxys.TryGetValue(user, out proxies))
                    {
                        continue;
                    }
                    proxies = new List<AUPClientProxy>(proxies);
                }
                foreach (var proxy in proxies)
                {
                    proxy.FireOnStatusChanged(user);
                }
            }
        }
        catch (Exception err)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireProxyOnStatusChanged", err);
        }
    }

    /// <summary>
    /// Same flow as FireProxyOnStatusChanged, but for config changes.
    /// </summary>
    private void FireProxyOnConfigChanged(ATGuidCollection a_userGuids)
    {
        try
        {
            foreach (var user in a_userGuids)
            {
                List<AUPClientProxy> proxies;
                lock (this.ClientProxys)
                {
                    if (!this.ClientProxys.TryGetValue(user, out proxies))
                    {
                        continue;
                    }
                    proxies = new List<AUPClientProxy>(proxies);
                }
                foreach (var proxy in proxies)
                {
                    proxy.FireOnConfigChanged(user);
                }
            }
        }
        catch (Exception err)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireProxyOnConfigChanged", err);
        }
    }

    /// <summary>
    /// A null or empty user list is ignored. Proxies are notified on a thread-pool task that is not
    /// awaited. Subscribers are handed to the low-priority queue as an array copied under m_cs,
    /// with this object as the callback target.
    /// </summary>
    public void FireOnAppointmentStatusChanged(ATGuidCollection a_userGuids)
    {
        if(a_userGuids == null || a_userGuids.Count == 0)
            return;

        Task.Run(() => this.FireProxyOnStatusChanged(a_userGuids));

        if(m_statusEvents == null)
            return;
        try
        {
            Delegate[] iList = null;
            lock(m_cs)
            {
                // The array given to the queue is a separate copy taken under m_cs, so
                // registrations made afterwards do not change it.
                iList = (Delegate[])m_statusEvents.GetInvocationList().Clone();
            }
            Log.Module.Assert(iList != null, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireOnAppointmentStatusChanged");      
            m_eventqueue.FireAndCallback(this, iList, a_userGuids);
        }
        catch(Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireOnAppointmentStatusChanged", e);
        }
    }

    /// <summary>
    /// Same flow as FireOnAppointmentStatusChanged, but for config subscribers.
    /// </summary>
    public void FireOnConfigChanged(ATGuidCollection a_userGuids)
    {
        if (a_userGuids == null || a_userGuids.Count == 0)
            return;

        Task.Run(() => this.FireProxyOnConfigChanged(a_userGuids));

        if (m_configEvents == null)
            return;
        try
        {
            Delegate[] iList = null;
            lock (m_cs)
            {
                iList = (Delegate[])m_configEvents.GetInvocationList().Clone();
            }
            Log.Module.Assert(iList != null, "CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireOnConfigChanged");
            m_eventqueue.FireAndCallback(this, iList, a_userGuids);
        }
        catch (Exception e)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.FireOnConfigChanged", e);
        }
    }

	/// <summary>
	/// A successful delivery needs no action.
	/// </summary>
	public void OnEventFinished(Delegate a_delegate, Object a_result)
	{
	}

    /// <summary>
    /// A subscriber whose call failed with a RemotingException is unsubscribed, so an unreachable
    /// remote client stops receiving events. Other errors keep the subscription.
    /// </summary>
    public void OnEventError(Delegate a_delegate, Exception a_error)
    {
        try
        {
            if (a_error is System.Runtime.Remoting.RemotingException)
            {
                UnregisterEvent(a_delegate);
            }
        }
        catch { }
    }
    #endregion

    #region internals

    /// <summary>
    /// Returns the first status that shares any bit with a_flags, in hashtable order, so with
    /// several matches the one returned is not fixed. Returns null when none matches.
    /// </summary>
    internal AUPAppointmentStatus FindStatus(AUPStatusFlags a_flags)
    {
        lock (m_statiDB.SyncRoot)
        {
            foreach(AUPAppointmentStatus status in m_statiDB.Values)
            {
                if((status.Flags & a_flags) != 0)
                {
                    return status;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first status with the given icon id, with the same ordering rule as the flag
    /// lookup.
    /// </summary>
    internal AUPAppointmentStatus FindStatus(byte a_iconId)
    {
        lock (m_statiDB.SyncRoot)
        {
            foreach (AUPAppointmentStatus status in m_statiDB.Values)
            {
                if (status.IconId == a_iconId)
                {
                    return status;
                }
            }
        }

        return null;
    }

    internal int NumberOfDays
    {
        get
        {
            return m_numberOfDays;
        }
    }

    internal long DelayActivate
    {
        get
        {
            return m_delayActivate;
        }
    }

    internal bool TelephonyOptimized
    {
        get
        {
            return m_telephonyOptimized;
        }
    }

    internal long DataRollbackFlags
    {
        get
        {
            return m_dataRollbackFlags;
        }
    }

    internal long MinDiffBetweenActivate
    {
        get
        {
            return m_diffBetweenActivate;
        }
    }

    internal bool EnableBatchActivate
    {
        get
        {
            return m_enableBatchActivate;
        }
    }

    internal long TimeoutData
    {
        get
        {
            return m_timeoutData;
        }
    }

    /// <summary>
    /// Looks up the cached object under the lock and starts its cycle outside it. An owner that is
    /// no longer cached is skipped.
    /// </summary>
    private void StartUpdateCycle(ATGuid a_ownerGuid)
    {
        AUPUserPresence presence;
        lock (m_userPresenceCol.SyncRoot)
        {
            presence = m_userPresenceCol[a_ownerGuid] as AUPUserPresence;
        }
        if (presence != null)
            presence.StartUpdateCycle();
    }

    /// <summary>
    /// Linear search for the owner's entry. Callers may already hold the same lock, which Monitor
    /// allows.
    /// </summary>
    private UpdateCycleInfo FindCycleInfo(ATGuid a_ownerGuid)
    {
        lock (m_updateCyclesList.SyncRoot)
        {
            foreach (UpdateCycleInfo info in m_updateCyclesList)
            {
                if (info.OwnerGuid == a_ownerGuid)
                    return info;
            }
        }
        return null;
    }

    /// <summary>
    /// Schedules the next update for an owner. An existing entry gets the new time and loses its
    /// activated mark. Then the worker is started if needed and woken to recompute its wait.
    /// </summary>
    internal void UpdateCycleInterval(ATGuid a_ownerGuid, DateTime a_nextUpdate)
    {
        lock (m_updateCyclesList.SyncRoot)
        {
            UpdateCycleInfo info = FindCycleInfo(a_ownerGuid);
            if (info == null)
            {
                m_updateCyclesList.Add(new UpdateCycleInfo(a_ownerGuid, a_nextUpdate));
            }
            else
            {
                info.Update(a_nextUpdate);
            }
        }
        StartWorker();
    }

    /// <summary>
    /// Starts a new background thread when none is alive, then signals the event so that a waiting
    /// Worker rescans at once. Exceptions are swallowed.
    /// </summary>
    private void StartWorker()
    {
        try
        {
            if(m_worker == null || !m_worker.IsAlive)
            {
                m_worker = new Thread(new ThreadStart(Worker));
                m_worker.IsBackground = true;
                m_worker.Start();
            }
            m_resetEvent.Set();
        }
        catch {}
    }

    /// <summary>
    /// Loop of the background thread. It copies the schedule, starts the update cycle of each entry
    /// that is due and not yet activated, and then sleeps until the earliest start time, at most
    /// ten minutes, or until StartWorker signals. The loop ends after a pass in which m_inService
    /// is false.
    /// </summary>
    private void Worker()
    {
        AuthenticationCallContext.DeleteContext();
        try
        {
            ArrayList infoList = new ArrayList();
            do
            {
                try
                {
                    infoList.Clear();
                    lock (m_updateCyclesList.SyncRoot)
                    {
                        infoList.AddRange(m_updateCyclesList);
                    }
                    // Example: at 12:00, with entries at 12:03 and 12:20, the wait is three
                    // minutes, and with no entries it is ten. An entry whose start time has
                    // passed, even one already activated, makes the difference negative, and the
                    // wait becomes ten seconds.
                    DateTime now = DateTime.UtcNow;
                    DateTime next = now.AddMinutes(10);
                    foreach (UpdateCycleInfo info in infoList)
                    {
                        try
                        {
                            // GetAction marks the entry activated when it returns Update, so a due
                            // entry starts its cycle only once until it is rescheduled.
                            UpdateCycleInfo.Action action = info.GetAction(now);
                            if (action == UpdateCycleInfo.Action.Update)
                            {
                                this.StartUpdateCycle(info.OwnerGuid);
                            }
                            if (next.CompareTo(info.StartTime) > 0)
                                next = info.StartTime;
                        }
                        catch (Exception err)
                        {
                            Log.Module.LOG_ERROR("UserPresence.IntUserPresenceServices.Worker", err);
                        }
                    }
                    TimeSpan diff = next.Subtract(now);
                    if (diff.Ticks < 0)
                        diff = TimeSpan.FromSeconds(10);
                    m_resetEvent.WaitOne(diff, false);
                }
                catch (ThreadAbortException)
                {
                    Log.Module.LOG_DEBUG("UserPresence.IntUserPresenceServices.Worker", "thread finished");
                    // ResetAbort cancels the abort so that the loop continues. The outer handler
                    // does the same when the abort arrives outside the inner try.
                    Thread.ResetAbort();
                }
                catch (Exception err)
                {
                    Log.Module.LOG_ERROR("UserPresence.IntUserPresenceServices.Worker", err);
                }
            } while (m_inService);
        }
        catch(ThreadAbortException)
        {
            Log.Module.LOG_DEBUG("UserPresence.IntUserPresenceServices.Worker", "thread finished");
            Thread.ResetAbort();
        }
    }

    internal String DefaultLanguage
    {
        get
        {
            // Asks the loaded user language manager on every call and returns an empty string when
            // the manager is unavailable or fails.
            String defaultLanguage = String.Empty;
            try
            {
                var languageMgr = ATLoaderServices.GetObject("Atlas", "UserLanguageManager") as User.Language.IATUserLanguageManager;
                if (languageMgr != null)
                    defaultLanguage = languageMgr.GetDefaultLanguage();
            }
            catch (Exception exc)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.IntUserPresenceServices.DefaultLanguage", exc);
            }
            return defaultLanguage;
        }
    }

    /// <summary> ALE-1079: refactored from ReadAppointmentStatusListFromXML and ReadStatusListFromDB </summary>
    private void ReadProfileNamesFromXml()
    {
        // Rebuilds the static profile-name table from the statuslist of UserPresence.xml. The
        // table is cleared first, so a read error leaves only the statuses parsed before it. Each
        // status end tag stores the profiles collected since the previous tag under the last id
        // seen, replacing an earlier entry for the same guid. A status without profiles gets an
        // empty list.
        XmlTextReader config = null;
        try
        {
            // cleanup Hashtable
            m_profileNames.Clear();
            // open file
            config = new XmlTextReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserPresence.xml"));
            config.XmlResolver = null;
            // read elements: <configuration> <statuslist> <status> <profilelist> <profile> <name>
            while(config.Read())
            {
                if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "configuration")
                {
                    while(config.Read())
                    {
                        if(config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "statuslist")
                        {
                            ATGuid statusGuid = new ATGuid();
                            List<StringDictionary> profileNames = new List<StringDictionary>();
                            while(config.Read())
                            {
                                if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "status")
                                {
                                    while (config.MoveToNextAttribute())
                                    {
                                        if (config.Name.ToLower() == "id")
                                        {
                                            statusGuid = new ATGuid(config.Value);
                                            break;
                                        }
                                    }
                                }
                                else if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "profilelist")
                                {
                                    while (config.Read())
                                    {
                                        if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "profile")
                                        {
                                            StringDictionary profile = new StringDictionary();
                                            while (config.Read())
                                            {
                                                if (config.NodeType == XmlNodeType.Element && config.Name.ToLower() == "name")
                                                {
                                                    string languageId = string.Empty;
                                                    string name = string.Empty;

                                                    while (config.MoveToNextAttribute())
                                                    {
                                                        if (config.Name.ToLower() == "languageid")
                                                        {
                                                            languageId = config.Value;
                                                        }
                                                        else if (config.Name.ToLower() == "value")
                                                        {
                                                            name = config.Value;
                                                        }
                                                    }
                                                    // [ALE-1079]
                                                    if (languageId == "default")
                                                        languageId = "en";
                                                    // A default language id is stored as en, so lookups
                                                    // by en find it.
                                                    profile[languageId] = name;
                                                }
                                                else if (config.Name.ToLower() == "profile" && config.NodeType == XmlNodeType.EndElement)
                                                {
                                                    profileNames.Add(profile);
                                                    break;
                                                }
                                            }
                                        }
                                        else if (config.Name.ToLower() == "profilelist" && config.NodeType == XmlNodeType.EndElement)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else if (config.Name.ToLower() == "status" && config.NodeType == XmlNodeType.EndElement)
                                {
                                    // save this status
                                    m_profileNames[statusGuid] = profileNames;
                                    profileNames = new List<StringDictionary>();
                                }
                                else if (config.Name.ToLower() == "statuslist" && config.NodeType == XmlNodeType.EndElement)
                                {
                                    break;
                                }
                            };
                            break;
                        }
                    }
                    break;
                }
            }
            return;
        }
        catch(Exception exc)
        {
            Log.Module.LOG_ERROR("IntUserPresenceServices.ReadProfileNamesFromXML", exc);
            return;
        }
        finally
        {
            if (config != null)
                config.Close();
            config = null;
        }
    }

    /// <summary>
    /// Translates a profile name into another language, looking up the Away status under the Pause
    /// status's profiles. The first profile that has the language key and contains a_profileName as
    /// any of its values supplies the result; otherwise, or when the translation is blank, the
    /// input is returned. Example: for a profile en=Break, de=Pause, the input Break with language
    /// de gives Pause. Keys match case-insensitively and values exactly. Errors return the input.
    /// </summary>
    internal string GetLocalizedProfileName(ATGuid a_statusGuid, string a_profileName, string a_languageId)
    {
        try
        {
            string retVar = string.Empty;

            // see AE-285: Vereinheitlichung von Vorname, AE-2598: entfernen der Vereinheitlichung, PUX136
            // StdPause sorgt für Verwirrung -> vereinheitlichen auf StdAway
            if (a_statusGuid == StdAwayStatusGuid)
            {
                a_statusGuid = StdPauseStatusGuid;
            }

            List<StringDictionary> profileNames;
            if (m_profileNames.TryGetValue(a_statusGuid, out profileNames))
            {
                foreach (StringDictionary profile in profileNames)
                {
                    if (profile.ContainsKey(a_languageId) && profile.ContainsValue(a_profileName))
                    {
                        retVar = profile[a_languageId];
                        break;
                    }
                }
            }

            return (string.IsNullOrWhiteSpace(retVar)) ? a_profileName : retVar;
        }
        catch (Exception exc)
        {
            Log.Module.LOG_ERROR("IntUserPresenceServices.GetLocalizedProfileName", exc);
            return a_profileName;
        }
    }

    /// <summary>
    /// Returns a copy of every language entry of the first profile that contains a_profileName,
    /// with the same mapping from Away to Pause. An unknown status or name, or an error, gives an
    /// empty dictionary. StringDictionary returns its keys in lowercase, so the copy's keys are
    /// lowercase.
    /// </summary>
    internal StringDictionary GetAllProfileNames(ATGuid a_statusGuid, string a_profileName)
    {
        StringDictionary retVar = new StringDictionary();

        try
        {
            // see AE-285: Vereinheitlichung von Vorname, AE-2598: entfernen der Vereinheitlichung, PUX136
            // StdPause sorgt für Verwirrung -> vereinheitlichen auf StdAway
            if (a_statusGuid == StdAwayStatusGuid)
            {
                a_statusGuid = StdPauseStatusGuid;
            }

            List<StringDictionary> profileNames;
            if (m_profileNames.TryGetValue(a_statusGuid, out profileNames))
            {
                foreach (StringDictionary profile in profileNames)
                {
                    if (profile.ContainsValue(a_profileName))
                    {
                        foreach (DictionaryEntry lngVal in profile)
                        {
                            retVar.Add((string)lngVal.Key, (string)lngVal.Value);
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception exc)
        {
            Log.Module.LOG_ERROR("IntUserPresenceServices.GetAllProfileNames", exc);
        }

        return retVar;
    }

    /// <summary>
    /// Fetched from the loader on first use and cached in a static field. A null result is not
    /// cached, so the next access tries again.
    /// </summary>
    internal User.IATUserManager UserManager => s_userManager ?? (s_userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as User.IATUserManager);

    /// <summary>
    /// Tells whether a_blockingUser has hidden a_blockedContact. A user never blocks itself, and
    /// only a normally created blocking user can block. A defined relationship type decides alone
    /// and blocks only when it is Hidden; otherwise Hidden anywhere in the relationship set counts.
    /// Errors give false, so a failure never blocks.
    /// </summary>
    internal bool IsContactBlocked(ATGuid a_blockingUser, ATGuid a_blockedContact)
    {
        try
        {
            if(a_blockingUser.Equals(a_blockedContact))
                return false;

            if (!UserManager.IsNormalUserCreated(a_blockingUser))
                return false;

             (var userRelationshipType, var relationship, _) = UserManager.RelationshipUserGetContactV6(a_blockingUser,
                new ATUri(a_blockedContact.ToString(), ATUri.UriKind.Normal));

            if (userRelationshipType != CALBEREL.Atlas.User.ATUserRelationshipType.Undefined)
            {
                return userRelationshipType == CALBEREL.Atlas.User.ATUserRelationshipType.Hidden; //block Z3 checked
            }
            // else behandlung wie Chef/erstellt blockierter
            return relationship.Contains(CALBEREL.Atlas.User.ATUserRelationshipType.Hidden);
        }
        catch(Exception err)
        {
            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresenceServices.IsContactBlocked", err);
            return false;
        }
    }

    #endregion

    /// <summary>
    /// One scheduled update for an owner. The activated mark makes each start time fire only once,
    /// and Update sets a new time and clears the mark. Both lock the instance, because
    /// UpdateCycleInterval and Worker call them from different threads.
    /// </summary>
    private class UpdateCycleInfo
    {
        public enum Action
        {
            None,
            Update,
        }

        private DateTime m_startTime;
        private ATGuid m_ownerGuid;
        private bool m_activated;

        public UpdateCycleInfo(ATGuid a_ownerGuid, DateTime a_nextUpdate)
        {
            m_ownerGuid = a_ownerGuid;
            m_startTime = a_nextUpdate;
            m_activated = false;
        }

        public bool Activated
        {
            get
            {
                return m_activated;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return m_startTime;
            }
        }

        private void SetStartTime(DateTime a_nextUpdate)
        {
        }

        public void Update(DateTime a_nextUpdate)
        {
            lock (this)
            {
                m_startTime = a_nextUpdate;
                m_activated = false;
            }
        }

        /// <summary>
        /// Returns Update at most once per start time: the first call at or after that time sets
        /// the mark. Example: for a start at 12:00, calls at 11:59, 12:00 and 12:01 give None,
        /// Update and None.
        /// </summary>
        public Action GetAction(DateTime a_timeNow)
        {
            lock (this)
            {
                if (m_activated == false && m_startTime.CompareTo(a_timeNow) <= 0)
                {
                    m_activated = true;
                    return Action.Update;
                }
            }
            return Action.None;
        }

        public ATGuid OwnerGuid
        {
            get
            {
                return m_ownerGuid;
            }
        }

        public override string ToString()
        {
            // Text form with the owner guid and the start time, for logs and debugging.
            return "UpdateCycleInfo(" + m_ownerGuid.ToString() + "):" + m_startTime.ToString();
        }
    }
}
}
