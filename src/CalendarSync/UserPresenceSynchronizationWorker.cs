/*
 * Runs one background thread that takes appointment lists from a keyed queue and applies each list
 * to its user's presence data. Each list is matched against the stored appointments in the system
 * context. The resulting deletions and additions are then saved through
 * UserPresenceService.UpdateAppointments. Startup clears the queue and starts the thread.
 * SignalShutdownAndWait clears the queue and m_continue, wakes the waiting dequeue and joins the
 * thread for up to ten seconds. m_continue is the shared flag that the loop and both lifecycle
 * methods read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.Dictionary;
using CALBEREL.Atlas.Log;



namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// Synchorizes Outlook appointments with XPhone data.
    /// </summary>
    /// <remarks>
    /// The worker thread is activated from the synchronizer and enqueues data.
    /// If each user has an own activated connection, the worker thread gets much more writing access.
    /// </remarks>
    internal class UserPresenceSynchronizationWorker
    {
        public static string LogClass = "UserPresenceSynchronizationWorker";
        
        // Debug-Flag to disable the real time synchronization in calendar sync
        // for debug purpose only
        public static bool DebugDisableUserPresenceCalendarSyncForDebugPurposes = false; 

        private readonly object m_lock = new object();
        /// <summary>
        /// Keyed by CalendarAppointmentListData.CreateId(). WaitForDequeue blocks on this queue
        /// with a timeout, and AbortWaiting releases those waits during shutdown.
        /// </summary>
        private readonly ATDictionaryQueue<string, CalendarAppointmentListData> m_queue = new ATDictionaryQueue<string, CalendarAppointmentListData>();

        private Thread m_workerThread;

        /// <summary>
        /// Loop condition for workerThreadMain. startThread sets it to true; shutdown sets it to
        /// false, and so does the loop when it catches an exception.
        /// </summary>
        private bool m_continue;



        public void Startup()
        {
            lock (m_lock)
            {
                m_queue.Clear();
                startThread();
            }
        }

        public void SignalShutdownAndWait()
        {
            lock (m_lock)
            {
                m_queue.Clear();
                m_continue = false;
                // Releases a thread blocked in WaitForDequeue, which otherwise waits up to a
                // minute, so it can see m_continue is false before the join times out.
                m_queue.AbortWaiting(1);
                stopThread();
            }
        }

        public void EnqueueForSynchronization(CalendarAppointmentListData a_data)
        {
            
            if(DebugDisableUserPresenceCalendarSyncForDebugPurposes)
            {
                return; //do nothing - for debug purpose only              
            }

            // Null lists are ignored.
            if (a_data != null)
            {
                m_queue.Enqueue(a_data.CreateId(), a_data);
            }
        }


        #region thread logic

        private void startThread()
        {
            m_continue = true;
            m_workerThread = new Thread(workerThreadMain);
            // Marked as a background thread, so it does not keep the process alive if the join
            // times out.
            m_workerThread.IsBackground = true;
            m_workerThread.Start();
        }

        private void stopThread()
        {
            m_continue = false;
            try
            {
                if (m_workerThread == null) return;
                // Waits at most ten seconds. If a synchronization is still running, the method
                // returns anyway, and the thread exits once the loop next checks m_continue.
                m_workerThread.Join(new TimeSpan(0, 0, 10));
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_WARNING(ATLogEventType.Trace, getLogClass("stopThread"), (ex.Message + ex.Source));
            }
        }


        // Worker thread main procedure
        private void workerThreadMain()
        {
            // Removes any authentication call context from the new thread before the first job;
            // each job then enters the system or user context explicitly.
            AuthenticationCallContext.DeleteContext();
            while (m_continue)
            {
                try
                {
                    doNextQueuedJob();
                }
                catch (ThreadAbortException)
                {
                    // Cancels the pending abort so the thread leaves the loop normally instead of
                    // having the abort rethrown.
                    Thread.ResetAbort();
                    m_continue = false;
                }
                catch (Exception ex)
                {
                    UserPresence.Log.CalendarSync.LOG_WARNING(getLogClass("workerThreadMain"), ex);
                    // doNextQueuedJob already catches and logs its own exceptions, so this path
                    // stops the worker only when something escapes that handler, such as a failure
                    // while logging.
                    m_continue = false;
                }
            }
        }
        #endregion thread logic

        private void doNextQueuedJob()
        {
            if (!m_continue) return;
            try
            {
                // Waits up to one minute. A null result is only traced, and the loop then checks
                // m_continue again.
                var nextJob = m_queue.WaitForDequeue(new TimeSpan(0, 1, 0));
                if (nextJob != null)
                {

                    synchronize(nextJob);
                }
                else
                {
                    UserPresence.Log.CalendarSync.TRACE(() => { return "UserPresenceSynchronizationWorker Deque result: null==nextJob"; });
                }
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_ERROR(getLogClass("doNextQueuedJob"), ex);
            }
        }

        private void synchronize(CalendarAppointmentListData a_data)
        {
            try
            {
                synchronizeAndThrowExceptions(a_data);
            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_WARNING(getLogClass("synchronize"), ex);
            }
        }

        /// <summary>
        /// Synchronizes the calendar synchronizer to the CALBEREL database
        /// </summary>
        /// <param name="a_data"></param>
        private void synchronizeAndThrowExceptions(CalendarAppointmentListData a_data)
        {
            try
            {
                // The summary is passed as a delegate, which leaves it to the logger whether to
                // build it.
                UserPresence.Log.CalendarSync.TRACE(() => 
                {
                    return logAppointmentsAndConferences(a_data);
                });
                Dictionary<string, CalendarXPhoneAppointment> sourceAppointments;
                // Matching loads the presence with an empty user info string in the system context,
                // because no client request is present here, and saves it in the user's context;
                // the flag for invalid patterns is read but never used.
                UpdateAppointmentsData updateAppointmentsData = UserPresenceServiceConnector.ExecuteInSystemContext(() =>
                {
                    var userPresence = UserPresenceServiceConnector.LoadUserPresence(a_data.UserGuid, String.Empty);
                    var sourceAppointmentsLoader = new CalendarSourceAppointmentsLoader(userPresence);
                    // Converts the incoming appointments into a dictionary of source appointments,
                    // keyed by string, for matching against the stored ones.
                    sourceAppointments = sourceAppointmentsLoader.Load(a_data.Appointments);

                    var targetAppointments = userPresence.Appointments;

                    ICalendarAppointmentsSynchronizer synchronizer = new CalendarAppointmentsSynchronizer(userPresence);
                    bool isInvalidPatternError;
                    // Compares the source appointments with the stored target appointments and
                    // returns the set of deletions and additions. Matching runs here in the system
                    // context, while the save below runs in the user's context.
                    UpdateAppointmentsData data = synchronizer.Synchronize(
                        sourceAppointments, targetAppointments, a_data.SourceOrigin, out isInvalidPatternError);
                    synchronizer.LogAppointments(a_data.UserGuid.ToString(), data);
                    return data;
                });

                // UpdateAppointments catches and logs its own exceptions, so a failed save never
                // reaches synchronize's handler. The empty string fills a parameter that is used
                // only for debug logging.
                UserPresenceService.UpdateAppointments(a_data.UserGuid, updateAppointmentsData, String.Empty);
            }
            catch
            {
                throw;
            }
        }



        private string logAppointmentsAndConferences(CalendarAppointmentListData a_data)
        {
            if (null == a_data)
            {
                return "Dequeue result: null == AppointmentListData received";
            }
            
            ATGuid userGuid   = a_data.UserGuid;
            int                 nCnt = 0;
            int                 conferenceCnt = 0;
            StringBuilder       sb = new StringBuilder();

            // Null entries are counted in the total but skipped when counting conferences. For
            // example, three entries with one conference GUID report 3 entries and 1 conference,
            // followed by that GUID on its own line.
            if (null != a_data.Appointments) 
            { 
                nCnt = a_data.Appointments.Count;         
                foreach(var app in a_data.Appointments)
                {
                    if (null != app)
                    {
                        if (!app.ConferenceGuid.IsEmptyGuid)
                        {
                            conferenceCnt++;
                            sb.AppendLine(app.ConferenceGuid.ToString());
                        }
                    }
                }
            }         

            return String.Format("{0} Outlook appointment data entries received for {1}, conferences {2}{3}{4}", nCnt, userGuid, conferenceCnt, Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// Builds "UserPresenceSynchronizationWorker.&lt;function&gt;" as the log source, or the
        /// bare class name when the function name is null.
        /// </summary>
        private static string getLogClass(string a_function)
        {
            return a_function == null
              ? LogClass
              : LogClass + '.' + a_function;
        }
    }
}
