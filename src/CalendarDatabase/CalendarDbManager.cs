/*
 * Keeps an SQL Server store of calendar appointments in step with appointment lists pushed from
 * calendar sync sources, and also adds, deletes and looks up single appointments directly. Each
 * incoming list is stored per source identifier in a concurrent dictionary, and the identifier is
 * queued. One background worker thread takes identifiers, applies the newest list for that source
 * inside one transaction, and deletes stored rows in the sync range that the list no longer
 * contains. After a dequeued item, if at least eight hours have passed since the last start, it
 * launches a housekeeping task on the thread pool. Start must run before queued lists are
 * processed; RequestShutdown, ShutdownAndWait or Dispose stop the worker. CalendarSyncStart
 * subscribers can register observers that receive start, per-item, deletion and finish
 * notifications.
 */
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.Datasets;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using static CALBEREL.Atlas.UserPresence.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Static singleton whose worker thread, queue and dictionary are shared by the dispatcher
    /// callback and the worker. The direct single-appointment methods further down run on the
    /// caller's thread and open their own data access and transaction instead of going through the
    /// queue.
    /// </summary>
    internal sealed class CalendarDbManager : IObservableCalendarDb, IDisposable
    {
        /// <summary>
        /// Identifiers waiting for the worker. The same identifier can be queued several times, and
        /// the worker skips an entry whose data an earlier entry already consumed.
        /// </summary>
        private readonly BlockingCollection<SourceCalendarIdentifier_t> m_Queue;
        /// <summary>
        /// Latest pending list per source identifier. A newer list for the same source overwrites
        /// an unprocessed older one, so only the most recent list is applied.
        /// </summary>
        private readonly ConcurrentDictionary<SourceCalendarIdentifier_t, CalendarAppointmentListData> m_Data;

        /// <summary>
        /// Created on each Start and handed to the worker as its token; cancelling it wakes a Take
        /// that is blocked on an empty queue. The worker disposes and clears it when it exits.
        /// </summary>
        private CancellationTokenSource m_StopCts;
        /// <summary>
        /// Guards RunState, m_StopCts and m_Thread in Start, RequestShutdown, ShutdownAndWait and
        /// the worker's own state changes. C# locks are re-entrant, so RequestShutdown can be
        /// called while this lock is already held.
        /// </summary>
        private readonly object m_StartStopLock;
        private Thread m_Thread;

        /// <summary>
        /// Raised on the syncing thread when each queued sync or direct operation begins. Handlers
        /// must call RegisterObserver on the args during this call to receive any later
        /// notifications for that operation.
        /// </summary>
        public event EventHandler<SyncStartedEventArgs> CalendarSyncStart;

        /// <summary>
        /// Start moves Stopped to Starting, and the worker moves Starting to Running.
        /// RequestShutdown moves Starting or Running to ShutdownRequested. The worker's finally
        /// block sets Stopped on every exit.
        /// </summary>
        public enum RunState_t
        {
            Stopped = 0,
            Starting,
            Running,
            ShutdownRequested
        }

        /// <summary>
        /// Written only while m_StartStopLock is held. Some callers read it without the lock as a
        /// quick check and then check it again inside the lock.
        /// </summary>
        public RunState_t RunState { get; private set; }

        /// <summary>
        /// Private, so Instance is the only object. The queue and dictionary live as long as the
        /// instance and are not recreated between stop and start cycles.
        /// </summary>
        private CalendarDbManager()
        {
            m_StartStopLock = new object();
            m_Queue = new BlockingCollection<SourceCalendarIdentifier_t>();
            m_Data = new ConcurrentDictionary<SourceCalendarIdentifier_t, CalendarAppointmentListData>();
        }

        public static readonly CalendarDbManager Instance = new CalendarDbManager();

        /// <summary>
        /// Can be called again once the worker has reached Stopped, because a new token source and
        /// thread are made each time. After Dispose it throws.
        /// </summary>
        public void Start()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(nameof(CalendarDbManager));
            }

            // The table version check runs before the state check, so a version mismatch throws a
            // plain Exception even while the manager is already running.
            if (!CalendarDbCreationAndMigration.CheckDbTableVersionMatch())
            {
                // Before every Atlas release we need to check if we need to increase the table version number in CalendarDbCreationAndMigration.cs.
                throw new Exception("CalendarDb: Wrong version");
            }

            // Unlocked pre-check so a plain double start fails without taking the lock. The test
            // is repeated inside the lock because another thread may start in between.
            if (RunState != RunState_t.Stopped)
            {
                throw new InvalidOperationException($"Tried to start {GetType().FullName} while {nameof(RunState)} is {RunState}");
            }

            lock (m_StartStopLock)
            {
                if (RunState != RunState_t.Stopped)
                {
                    throw new InvalidOperationException($"Tried to start {GetType().FullName} while {nameof(RunState)} is {RunState}");
                }

                // Stays Starting until the worker thread itself takes the lock and switches to
                // Running. A RequestShutdown in that gap makes the worker return at once.
                RunState = RunState_t.Starting;

                try
                {
                    m_StopCts = new CancellationTokenSource();

                    // A background thread does not keep the process alive if shutdown is never
                    // requested.
                    m_Thread = new Thread(ThreadFunc) { Name = nameof(CalendarDbManager), IsBackground = true };
                    m_Thread.Start(m_StopCts.Token);

                    // Registered only after the worker thread has started, so lists from the
                    // dispatcher always have a consumer; RequestShutdown removes the registration
                    // again.
                    CalendarSyncDispatcher.RegisterNewComplexAppointmentsEvent(OnNewAppointmentsFromSource);
                }
                catch
                {
                    // Undoes a partial start by setting ShutdownRequested, unregistering the
                    // handler and cancelling the token. The original exception is then rethrown to
                    // the caller.
                    RequestShutdown();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns without waiting. The worker sees the cancelled token either while blocked in
        /// Take or after it finishes the current item, so a sync already in progress runs to its
        /// end. Does nothing when the state is Stopped or already ShutdownRequested.
        /// </summary>
        public void RequestShutdown()
        {
            if (RunState == RunState_t.Starting || RunState == RunState_t.Running)
            {
                lock (m_StartStopLock)
                {
                    if (RunState == RunState_t.Starting || RunState == RunState_t.Running)
                    {
                        RunState = RunState_t.ShutdownRequested;

                        // Unregistered first so no new lists arrive after shutdown is requested.
                        // Lists already queued stay in the queue and dictionary, and a later Start
                        // processes them.
                        CalendarSyncDispatcher.UnregisterNewComplexAppointmentsEvent(OnNewAppointmentsFromSource);

                        // Null-conditional because the worker clears m_StopCts when it exits.
                        m_StopCts?.Cancel();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the worker thread has ended. If the state is Stopped it returns at once; if
        /// a shutdown was already requested it only waits.
        /// </summary>
        public void ShutdownAndWait()
        {
            Thread threadToWaitFor;

            lock (m_StartStopLock)
            {
                // Captured under the lock because the worker sets m_Thread to null in its finally
                // block. The local copy still refers to the thread, so Join works after that
                // reset.
                threadToWaitFor = m_Thread;

                switch (RunState)
                {
                    case RunState_t.Stopped:
                        // We are not running, nothing to shutdown.
                        return;

                    case RunState_t.Starting:
                    case RunState_t.Running:
                        RequestShutdown();
                        break;

                    case RunState_t.ShutdownRequested:
                    default:
                        // Just wait.
                        break;
                }
            }

            // This is OUTSIDE the lock so we don't lock the worker thread while it finishes.
            threadToWaitFor?.Join(); // Only join if thread was initialized.
        }

        /// <summary>
        /// Worker body. The token arrives as object because a parameterized thread start passes one
        /// object argument.
        /// </summary>
        private void ThreadFunc(object a_cancellationToken)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)a_cancellationToken;

                // Acts as the time of the last clean-up. Starting at the current time means the
                // first housekeeping pass runs only after a full interval has passed and an item
                // has been dequeued.
                DateTime nextDbCleanup_utc = DateTime.UtcNow;
                // Starts as a completed task so the first interval check is not blocked by a
                // clean-up that never ran.
                Task dbCleanup = Task.CompletedTask;

                lock (m_StartStopLock)
                {
                    // If RequestShutdown ran between Start and this point, the state is already
                    // ShutdownRequested and the thread returns here. The finally block still sets
                    // Stopped and disposes the token source.
                    if (RunState == RunState_t.Starting)
                    {
                        RunState = RunState_t.Running;
                    }
                    else
                    {
                        // Startup aborted.
                        return;
                    }
                }

                while (true)
                {
                    // Blocks until an identifier is queued. If the token is cancelled while
                    // waiting, Take throws OperationCanceledException, which the catch below
                    // treats as a normal exit.
                    SourceCalendarIdentifier_t syncSourceId = m_Queue.Take(cancellationToken);

                    // TryRemove both fetches and consumes the pending list. Example: two lists for
                    // one source arrive before the worker wakes. The dictionary holds only the
                    // second list and the queue holds the identifier twice. The first Take syncs
                    // the second list, and the second Take finds nothing and skips.
                    if (m_Data.TryRemove(syncSourceId, out CalendarAppointmentListData calendarAppointmentListData))
                    {
                        try
                        {
                            // Exceptions are logged and swallowed so one failing source cannot
                            // stop the thread. The list has already been removed and is not
                            // retried.
                            SynchronizeNewCalendarAppointmentList(syncSourceId, calendarAppointmentListData);
                        }
                        catch (Exception ex)
                        {
                            Log.CalendarDb.ERROR(ex);
                        }
                    }

                    // Clean up the database, e.g. remove
                    // 1. all appointments older than 90 days. Without this, the database will constantly grow over time.
                    // 2. appointments of users that do not exist.
                    if (dbCleanup.IsCompleted)
                    {
                        // Checked only after a dequeued item, so no clean-up runs while the queue
                        // stays idle. The IsCompleted test above keeps clean-ups from overlapping.
                        // The interval is 8 × 3600 × 1000 = 28,800,000 ms, which fits in an int.
                        if ((DateTime.UtcNow - nextDbCleanup_utc).TotalMilliseconds > DATABASE_HOUSEKEEPING_INTERVAL_MS)
                        {
                            nextDbCleanup_utc = DateTime.UtcNow;
                            // Runs on the thread pool so the sync loop keeps running during
                            // clean-up. CleanUpDatabase opens its own connection and transaction.
                            dbCleanup = Task.Run(() =>
                            {
                                // Clears the authentication call context on the pool thread before
                                // the clean-up touches the database.
                                AuthenticationCallContext.DeleteContext();
                                CleanUpDatabase();
                            });
                        }
                    }

                    // Checked after each item, so a shutdown requested during a sync ends the
                    // thread after that sync instead of waiting in Take again.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return; // Exit thread
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown request
            }
            finally
            {
                // Runs on every exit path, including the early return on an aborted start, so
                // RunState always ends at Stopped and a later Start can proceed.
                lock (m_StartStopLock)
                {
                    RunState = RunState_t.Stopped;

                    // This thread is in the same lock as ShutdownAndWait() but it will never be waiting for us,
                    // since we won't want to shut itself down.

                    m_StopCts.Dispose();
                    // Cleared so the null-conditional cancel in RequestShutdown does nothing once
                    // the thread has ended.
                    m_StopCts = null;

                    m_Thread = null;
                }
            }
        }


        #region Event Handling

        // Called from CalendarSyncDispatcher.

        private const int DATABASE_HOUSEKEEPING_INTERVAL_MS = 8 /* hours */ * 3600 * 1000;
        /// <summary>
        /// Retention limit in days. Appointments whose clipped end is at or before now minus this
        /// span are not inserted during sync and are removed by clean-up.
        /// </summary>
        private const int RETAIN_OLD_APPOINTMENTS_FOR_DAYS = 90;
        private const bool IS_RELEASE = true;

        // Be aware this runs on the CalendarSyncDispatcher's non-UI thread.
        private bool OnNewAppointmentsFromSource(CalendarAppointmentListData a_syncData)
        {
            // Built from the list itself, so lists that yield equal identifiers share one
            // dictionary slot.
            SourceCalendarIdentifier_t queueItem = new SourceCalendarIdentifier_t(a_syncData);

            // Written before the identifier is queued, so the worker always finds the data when it
            // takes the identifier. If the worker already consumed an earlier list for this
            // source, the new entry leads to another sync.
            m_Data[queueItem] = a_syncData;
            m_Queue.Add(queueItem);

            // Always reports acceptance; the actual processing happens later on the worker thread.
            return true;
        }

        #endregion

        /// <summary>
        /// Applies one complete list for a source. It upserts each appointment, then deletes stored
        /// appointments in the sync range that the list lacks, and commits once at the end. An
        /// exception that escapes any step rolls back every change made for this list.
        /// </summary>
        private CalendarSyncResult_t SynchronizeNewCalendarAppointmentList(SourceCalendarIdentifier_t a_syncSourceId, CalendarAppointmentListData a_CalendarAppointmentListData)
        {
            // Status keeps its default value on success; only the failure paths assign it.
            CalendarSyncResult_t result = default;
            SyncEventInt syncStartedEventArgs = null;

            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Start Calendar DB-Sync for {a_syncSourceId}");

            // Returns before a connection is opened, so no rows change, nothing is deleted and no
            // observers are notified.
            if (a_CalendarAppointmentListData.ComplexAppointments == null)
            {
                Log.CalendarDb.WARNING(() => $"{nameof(CalendarDbManager)}: No ComplexAppointments included. {a_syncSourceId}");

                result.Status = CalendarSyncResult_t.Status_t.NothingToDo;
                // WARN: This SHOULD NOT be used to remove calendar elements from the database, since this code path will also be
                // reached when the datasource was unable to read the source calendar, in which case we will simply fail sync.
                // See #41941

                return result;
            }

            ATDataConnection conn;
            try
            {
                // The connection lookup and the type check run outside the transaction. Either
                // failure returns ErrorAppInternal without notifying observers.
                conn = ATDataServices.GetDBConnection("Main");

                if (!conn.IsSqlConnection)
                {
                    Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Database connection is not a SqlConnection. Abort DB-Sync.");

                    result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.CalendarDb.ERROR(ex);

                result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                return result;
            }

            // Data access scope with transactions enabled. The SqlConnection and the sync context
            // are disposed inside it, before the scope ends.
            using (conn.StartDataAccess(enableTransactions: true))
            {
                using (SqlConnection connection = conn.SqlConnection)
                using (CalendarDbSyncContext syncCtx = new CalendarDbSyncContext(connection, a_syncSourceId, IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Example: a sync at time T gets a limit of T minus 90 days. New items
                        // whose clipped end is not after that limit count as historic and are not
                        // stored.
                        syncCtx.RetainHistoricLimit_utc = DateTime.UtcNow - TimeSpan.FromDays(RETAIN_OLD_APPOINTMENTS_FOR_DAYS);
                        HashSet<string> presentInSourceCalendar = new HashSet<string>();

                        syncCtx.SyncRangeStart_utc = a_CalendarAppointmentListData.SyncStartTime;
                        // Sets the range whose stored appointments are checked for deletion after
                        // all items are applied.
                        switch (a_CalendarAppointmentListData.SyncDays)
                        {
                            case 0: // Don't update date: delete all appointments at or after sync start.
                                // Start equals end here. Under the overlap test in
                                // DeleteAppointmentsNotExistingInSourceCalendar, only stored rows
                                // whose clipped interval strictly contains SyncStartTime are
                                // candidates.
                                syncCtx.SyncRangeEnd_utc = a_CalendarAppointmentListData.SyncStartTime;
                                break;

                            case int.MaxValue: // Delete/Update all future appointments.
                                // Set directly because adding int.MaxValue days to a DateTime
                                // would exceed its range and throw.
                                syncCtx.SyncRangeEnd_utc = DateTime.MaxValue;
                                break;

                            default: // Delete all appointments older than 90 days that do not exist in Exchange. Other updates are applied below.
                                // Negative SyncDays count as zero. Example: SyncDays 14 puts the
                                // end 14 days after SyncStartTime.
                                syncCtx.SyncRangeEnd_utc = a_CalendarAppointmentListData.SyncStartTime + TimeSpan.FromDays(Math.Max(a_CalendarAppointmentListData.SyncDays, 0));
                                break;
                        }

                        // Counts stay in the result even if the transaction is later rolled back.
                        result.CountTotal = a_CalendarAppointmentListData.ComplexAppointments.Count;

                        Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: SyncRangeStart_utc={syncCtx.SyncRangeStart_utc}, SyncRangeEnd_utc={syncCtx.SyncRangeEnd_utc}, RetainHistoricLimit_utc={syncCtx.RetainHistoricLimit_utc}");

                        // Local copy of the delegate so an unsubscribe on another thread cannot
                        // set it to null between the check and the call.
                        EventHandler<SyncStartedEventArgs> syncStartHandler = CalendarSyncStart;
                        if (syncStartHandler != null)
                        {
                            // Handlers attach observers during this call, and NotifyStart then
                            // reaches exactly those observers.
                            syncStartedEventArgs = new SyncEventInt(a_syncSourceId, a_CalendarAppointmentListData);
                            syncStartHandler(this, syncStartedEventArgs);
                            syncStartedEventArgs.NotifyStart();
                        }

                        Stopwatch sw = Stopwatch.StartNew();
                        foreach (CalendarSourceAppointment item in a_CalendarAppointmentListData.ComplexAppointments)
                        {
                            // Incremented before the item is synced, so the trace messages show
                            // 1-based positions.
                            result.CountProcessed++;

                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: Synchronizing item {result.CountProcessed}/{result.CountTotal} (EntryID='{item.EntryId}')");
                            // The list's UserGuid is passed on as an override for the clip time
                            // calculation.
                            CalendarItemSyncResult_t itemResult = SynchronizeSingleAppointmentDefinition(syncCtx, item, out string id, a_CalendarAppointmentListData.UserGuid);
                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: Item {result.CountProcessed}/{result.CountTotal} SyncResult={itemResult} (EntryID='{item.EntryId}')");

                            // Keys of NothingToDo, Inserted and Modified items are kept. A
                            // historic or failed item's key is left out, so an existing row for it
                            // inside the sync range is deleted in the step below.
                            if (itemResult != CalendarItemSyncResult_t.HistoricEvent && itemResult != CalendarItemSyncResult_t.Error) // An error occurred or the element is too old.
                            {
                                presentInSourceCalendar.Add(id);
                            }

                            // NothingToDo changes no counter.
                            switch (itemResult)
                            {
                                case CalendarItemSyncResult_t.Inserted: result.CountNew++; break;
                                case CalendarItemSyncResult_t.Modified: result.CountModified++; break;
                                case CalendarItemSyncResult_t.HistoricEvent: result.CountHistoric++; break;
                                case CalendarItemSyncResult_t.Error: result.CountErrors++; break;
                            }

                            // id is null when hashing the EntryId itself failed.
                            syncStartedEventArgs?.NotifyItemSynced(id, item, itemResult);
                        }

                        // Clean up: Remove deleted items and appointments that are not covered by the sync (i.e. Delta Sync boundaries).
                        Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: Remove deleted appointments from database (Sync Range {syncCtx.SyncRangeStart_utc} - {syncCtx.SyncRangeEnd_utc})");

                        // Runs after the loop so every key in this list is already known. Deleting
                        // before the loop would remove rows the list still contains.
                        result.CountDeleted = DeleteAppointmentsNotExistingInSourceCalendar(syncCtx, presentInSourceCalendar, syncStartedEventArgs);
                        Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: {result.CountDeleted} appointments deleted from database.");

                        // Single commit point for the inserts, updates and deletions of this list.
                        syncCtx.CommitTransaction();

                        sw.Stop();

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: {result.CountProcessed} appointments synchronized in {sw.ElapsedMilliseconds}ms. New={result.CountNew}, Modified={result.CountModified}, Deleted={result.CountDeleted}, Historic={result.CountHistoric}, Errors={result.CountErrors}");
                    }
                    catch (Exception ex)
                    {
                        Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Sync Calendar with DB failed: {ex}");

                        // Status records whether the rollback itself succeeded; the counts
                        // gathered before the failure are kept.
                        try
                        {
                            syncCtx.RollbackTransaction();
                            result.Status = CalendarSyncResult_t.Status_t.PreProcessedAndFailed;
                            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Transaction Rolled back");
                        }
                        catch (Exception rollbackEx)
                        {
                            Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Transaction Rollback failed: {rollbackEx}");
                            result.Status = CalendarSyncResult_t.Status_t.ErrorLowLevel;
                        }
                    }

                    // Called after both success and failure, with the final status.
                    syncStartedEventArgs?.NotifyFinished(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the outcome for one appointment and gives back its storage key through hash. The
        /// key is a hash of EntryId and is looked up together with the context's user and source
        /// type. Rows are written only for Inserted and Modified.
        /// </summary>
        private CalendarItemSyncResult_t SynchronizeSingleAppointmentDefinition(CalendarDbSyncContext a_ctx, CalendarSourceAppointment a_item,
            out string hash, // Return the key for the sync source.
            ATGuid? a_userGuid = null) // Free/Busy updates do not have organizer information set, so we need to override the userGuid.
        {
            CalendarItemSyncResult_t result;
            // Assigned before the try so the out parameter is set on the exception path too. Once
            // computed, the key is returned even if a later step fails.
            hash = null;

            try
            {
                // DeleteAppointmentDefinition hashes EntryId with an algorithm from CreateHashAlg.
                // Keys match between the two paths only if both algorithms give the same hash.
                hash = a_ctx.HashAlg.ComputeStringHash(a_item.EntryId);

                // The clip times are the UTC bounds used for the skip below, the retention test
                // and the deletion overlap query. a_userGuid is passed on unchanged and is null
                // when the caller gave none.
                var calcUtcClipDateTimes = a_item.CalculateUtcClipDateTimes(a_ctx.CalendarCache, a_ctx.TimezoneCache, a_userGuid);

                // Skip historic items before they are inserted in the CalendarAppointmentDefinition table.
                if (calcUtcClipDateTimes.StartClippedDateTime < SqlDateTime.MinValue.Value)
                {
                    // Returned before any lookup, so nothing is stored, and the caller treats this
                    // key as absent from the source.
                    return CalendarItemSyncResult_t.HistoricEvent;
                }

                // The lookup uses the context's user rather than a_userGuid, so rows always belong
                // to the calendar being synced.
                using (CalendarDataSetV01.CalendarAppointmentDefinitionDataTable appointmentDefinitionTable = a_ctx.Adapter_AppointmentDefinitions.GetDataByDataSourceKey(a_ctx.UserGuid.Guid, (byte)a_ctx.SourceCalendar.SyncSource, hash))
                {
                    CalendarDataSetV01.CalendarAppointmentDefinitionRow dbRow = null;

                    // For now we can only handle one entry with the same synchronization key:
                    if (appointmentDefinitionTable.Count == 0)
                    {
                        // Must be strictly later than the retention limit; an item whose clipped
                        // end equals the limit is historic.
                        if (calcUtcClipDateTimes.EndClippedDateTime > a_ctx.RetainHistoricLimit_utc)
                        {
                            dbRow = appointmentDefinitionTable.NewCalendarAppointmentDefinitionRow();
                            dbRow.UserGuid = a_ctx.UserGuid.Guid;
                            dbRow.DataSourceType = (byte)a_ctx.SourceCalendar.SyncSource;
                            dbRow.DataSourceKey = hash;
                            dbRow.DataSourceEntryId = a_item.EntryId;
                            // Added to the local table only. The row reaches the database through
                            // the Update call below, after every column has been set.
                            appointmentDefinitionTable.AddCalendarAppointmentDefinitionRow(dbRow);

                            result = CalendarItemSyncResult_t.Inserted;
                        }
                        else // Skip too old events
                        {
                            result = CalendarItemSyncResult_t.HistoricEvent;
                        }
                    }
                    else if (appointmentDefinitionTable.Count == 1)
                    {
                        dbRow = appointmentDefinitionTable[0];
                        // Only a strictly newer source modification time counts as a change. Equal
                        // or older times leave the stored row, its exceptions and its member list
                        // untouched.
                        if (dbRow.LastModificationTime < a_item.LastModificationTime)
                        {
                            result = CalendarItemSyncResult_t.Modified;
                        }
                        else
                        {
                            result = CalendarItemSyncResult_t.NothingToDo;
                        }
                    }
                    else // Multiple entries with same key.
                    {
                        // Copy needed because a lambda cannot capture an out parameter.
                        string hashClone = hash;
                        Log.CalendarDb.WARNING(() => $"{nameof(CalendarDbManager)}: {appointmentDefinitionTable.Count} appointments with same hash '{hashClone}' (EntryId='{a_item.EntryId}')");
                        // None of the rows is touched. The key is left out of the caller's present
                        // set, so the deletion step treats it as gone from the source.
                        result = CalendarItemSyncResult_t.Error;
                    }

                    if (result == CalendarItemSyncResult_t.Inserted || result == CalendarItemSyncResult_t.Modified)
                    {
                        dbRow.LastModificationTime = a_item.LastModificationTime;
                        // Date and time of day come from StartTime as given, not from the UTC clip
                        // times.
                        dbRow.Date = a_item.StartTime.Date;
                        dbRow.StartTime_TZ = a_item.StartTime.TimeOfDay;

                        // Example: Duration 0 with a 09:00 start and a 10:30 end stores 90.
                        // Fractional spans go through Convert.ToInt32, which rounds halves to
                        // even, so 90.5 minutes stores 90.
                        if (a_item.Duration > 0)
                        {
                            dbRow.Duration_min = a_item.Duration;
                        }
                        else
                        {
                            dbRow.Duration_min = Convert.ToInt32((a_item.EndTime - a_item.StartTime).TotalMinutes);
                        }

                        // The time zone name is mapped to an id through the context, which adds
                        // ids that do not exist yet.
                        dbRow.TimezoneId = a_ctx.GetOrCreateTimezoneId(a_item.TimeZoneId);

                        dbRow.ClipStartUtc = calcUtcClipDateTimes.StartClippedDateTime;
                        dbRow.ClipEndUtc = calcUtcClipDateTimes.EndClippedDateTime;

                        dbRow.AllDayEvent = a_item.AllDayEvent;

                        // Cut to the column's MaxLength; null text becomes an empty string.
                        dbRow.Subject = LimitStringLength(a_item.Subject, appointmentDefinitionTable.SubjectColumn.MaxLength);
                        dbRow.Location = LimitStringLength(a_item.Location, appointmentDefinitionTable.LocationColumn.MaxLength);
                        dbRow.Category = LimitStringLength(a_item.Category, appointmentDefinitionTable.CategoryColumn.MaxLength);
                        dbRow.IsPrivate = a_item.Private;
                        dbRow.BusyState = a_item.BusyState;

                        dbRow.ResponseState = a_item.ResponseState;

                        if (!string.IsNullOrEmpty(a_item.OrganizerName))
                        {
                            dbRow.Organizer = LimitStringLength(a_item.OrganizerName, appointmentDefinitionTable.OrganizerColumn.MaxLength);
                        }
                        else
                        {
                            dbRow.SetOrganizerNull();
                        }

                        // The member list is refreshed only when ResponseState equals 1. For other
                        // values the row keeps whatever MemberListId it already had.
                        if (a_item.ResponseState == 1)
                        {
                            // The current list id is passed so an unchanged recipient set reuses
                            // it. Null or empty recipients return null, which clears the id below.
                            long? memberListId = UpdateAppointmentMembersList(a_ctx, a_item.MessageRecipients, !dbRow.IsMemberListIdNull() ? dbRow.MemberListId : (long?)null);

                            if (memberListId != null)
                            {
                                dbRow.MemberListId = memberListId.Value;
                            }
                            else
                            {
                                dbRow.SetMemberListIdNull();
                            }
                        }

                        // An empty conference GUID is stored as NULL.
                        if (a_item.ConferenceGuid.IsEmptyGuid)
                        {
                            dbRow.SetXPhoneMeetingNull();
                        }
                        else
                        {
                            dbRow.XPhoneMeeting = a_item.ConferenceGuid.Guid;
                        }

                        // A recurring item without a pattern stores NULL, as does any item that
                        // does not recur.
                        if (a_item.IsRecurring())
                        {
                            // Serialize recurrence pattern
                            if (a_item.RecurrencePattern != null)
                            {
                                dbRow.RecurrencePattern = a_item.RecurrencePattern.Value.ToBytes();
                            }
                            else
                            {
                                dbRow.SetRecurrencePatternNull();
                            }
                        }
                        else
                        {
                            dbRow.SetRecurrencePatternNull();
                        }

                        // The definition is written before its exceptions. Exception rows are
                        // found through the same user, source type and key.
                        a_ctx.Adapter_AppointmentDefinitions.Update(dbRow);

                        // Update exception data
                        UpdateAppointmentExceptions(a_ctx, dbRow, a_item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Both branches report Error; only the log level differs.
                if (ex is TimeZoneNotFoundException)
                {
                    // This is only an error because TimeZoneInfo ignores the timezones IDs provided by Windows 10.
                    // In that case we can use the legacy timezone converter. See #36258.
                    Log.CalendarDb.LOG_DEBUGHIGH(nameof(CalendarDbManager) + "." + nameof(SynchronizeSingleAppointmentDefinition),
                        ex.Message, ex.StackTrace);
                }
                else
                {
                    // All other exceptions.
                    Log.CalendarDb.ERROR(ex);
                }

                result = CalendarItemSyncResult_t.Error;
            }

            return result;
        }

        // This method must ONLY be called from SynchronizeSingleAppointmentDefinition().
        private long? UpdateAppointmentMembersList(CalendarDbSyncContext a_ctx, IList<CalendarMessageRecipient> a_members, long? a_originalList = null)
        {
            // No recipients means no member list, so the caller stores NULL.
            if (a_members == null || a_members.Count == 0)
            {
                return null;
            }

            // The reuse check compares recipients with the stored entries after cutting them to
            // the column lengths, ignoring case and order.
            if (a_originalList != null)
            {
                using (CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable originalMemberListEntries = a_ctx.Adapter_MemberListEntries.GetDataByListId(a_originalList.Value))
                {
                    if (CollectionsAreEqual(a_members, originalMemberListEntries,
                        (i1, i2) => Compare(i1, i2, originalMemberListEntries.eMailColumn.MaxLength, originalMemberListEntries.NameColumn.MaxLength)))
                    {
                        return a_originalList.Value; // List is identical to existing list.
                    }
                }
            }

            // Any change gives a whole new list id, and the previous list's rows are not deleted
            // here. The housekeeping pass calls a stored procedure for orphaned member lists.
            long newMemberListId = a_ctx.CreateNewMemberListId();

            using (CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable memberListEntries = new CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable())
            {
                foreach (CalendarMessageRecipient recipient in a_members)
                {
                    CalendarDataSetV01.CalendarAppointmentMemberListEntryRow memberRow = memberListEntries.NewCalendarAppointmentMemberListEntryRow();

                    memberRow.MemberListId = newMemberListId;
                    memberRow.Name = LimitStringLength(recipient.DisplayName, memberListEntries.NameColumn.MaxLength);
                    memberRow.eMail = LimitStringLength(recipient.SmtpAddress, memberListEntries.eMailColumn.MaxLength);
                    if (!string.IsNullOrEmpty(recipient.SmtpAddress))
                    {
                        HashSet<ATGuid> userguids = new HashSet<ATGuid>();
                        // A recipient is linked to a user only when the address matches exactly
                        // one user. No match, or several matches, leave UserGuid unset.
                        UserManager.UserGetByEmail(ATStringCollection.CreateInstance(recipient.SmtpAddress), ref userguids);
                        if (userguids.Count == 1)
                        {
                            memberRow.UserGuid = userguids.Single().Guid;
                        }
                    }

                    memberListEntries.AddCalendarAppointmentMemberListEntryRow(memberRow);
                }

                // Inserts all rows of the new list in one adapter update inside the current
                // transaction.
                a_ctx.Adapter_MemberListEntries.Update(memberListEntries);
            }

            return newMemberListId;
        }


        // This method must ONLY be called from SynchronizeSingleAppointmentDefinition().
        private void UpdateAppointmentExceptions(CalendarDbSyncContext a_ctx, CalendarDataSetV01.CalendarAppointmentDefinitionRow a_AppointmentDefinitionRow, CalendarSourceAppointment a_item)
        {
            // Loads every stored exception for this appointment's key, so matching, updating and
            // deleting all work on one table.
            using (CalendarDataSetV01.CalendarAppointmentExceptionDataTable dbExceptions =
                    a_ctx.Adapter_AppointmentExceptions.GetDataByDataSourceKey(a_ctx.UserGuid.Guid, (byte)a_ctx.SourceCalendar.SyncSource, a_AppointmentDefinitionRow.DataSourceKey))
            {
                List<RecurrenceException> sourceExceptions = a_item.RecurrenceExceptions;
                // Collects the dates seen in this pass; any stored exception whose date is missing
                // from it is deleted below.
                List<DateTime> presentInSourceException = new List<DateTime>(sourceExceptions?.Count ?? 0);

                if (sourceExceptions != null)
                {
                    foreach (RecurrenceException sourceException in sourceExceptions)
                    {
                        // Matched by calendar date only. Two stored rows with the same date make
                        // SingleOrDefault throw, and the caller reports that as Error. Source
                        // exceptions that share a date update the same row, so the last one wins.
                        CalendarDataSetV01.CalendarAppointmentExceptionRow exceptionRow = dbExceptions.SingleOrDefault(r => r.OriginalDate == sourceException.OriginalDate.Date);
                        presentInSourceException.Add(sourceException.OriginalDate.Date);

                        if (exceptionRow == null)
                        {
                            exceptionRow = dbExceptions.NewCalendarAppointmentExceptionRow();
                            exceptionRow.UserGuid = a_ctx.UserGuid.Guid;
                            exceptionRow.DataSourceType = (byte)a_ctx.SourceCalendar.SyncSource;
                            exceptionRow.DataSourceKey = a_AppointmentDefinitionRow.DataSourceKey;
                            exceptionRow.OriginalDate = sourceException.OriginalDate.Date;

                            dbExceptions.AddCalendarAppointmentExceptionRow(exceptionRow);
                        }

                        // Only true is stored; false becomes NULL, so readers see NULL for an
                        // exception that is not cancelled.
                        if (sourceException.Cancelled) // False or True
                        {
                            exceptionRow.Cancelled = true;
                        }
                        else // False or not present
                        {
                            exceptionRow.SetCancelledNull();
                        }

                        // Each changed field is stored when present and set to NULL when absent,
                        // so a change removed in the source is also removed from the row.
                        if (sourceException.ChangedSubject != null) { exceptionRow.ChangedSubject = sourceException.ChangedSubject; } else { exceptionRow.SetChangedSubjectNull(); }
                        if (sourceException.ChangedLocation != null) { exceptionRow.ChangedLocation = sourceException.ChangedLocation; } else { exceptionRow.SetChangedLocationNull(); }
                        if (sourceException.ChangedAllDayEvent != null) { exceptionRow.ChangedAllDayEvent = sourceException.ChangedAllDayEvent.Value; } else { exceptionRow.SetChangedAllDayEventNull(); }
                        if (sourceException.ChangedDate != null) { exceptionRow.ChangedDate = sourceException.ChangedDate.Value; } else { exceptionRow.SetChangedDateNull(); }
                        if (sourceException.ChangedStartTime_TZ != null) { exceptionRow.ChangedStartTime_TZ = sourceException.ChangedStartTime_TZ.Value; } else { exceptionRow.SetChangedStartTime_TZNull(); }

                        if (sourceException.ChangedTimezoneName != null) { exceptionRow.ChangedTimezoneId = a_ctx.GetOrCreateTimezoneId(sourceException.ChangedTimezoneName); } else { exceptionRow.SetChangedTimezoneIdNull(); }

                        // The duration is rounded to whole minutes by Convert.ToInt32.
                        if (sourceException.ChangedDuration != null) { exceptionRow.ChangedDuration_min = Convert.ToInt32(sourceException.ChangedDuration.Value.TotalMinutes); } else { exceptionRow.SetChangedDuration_minNull(); }

                        if (sourceException.ChangedXPhoneMeeting != null) { exceptionRow.ChangedXPhoneMeeting = sourceException.ChangedXPhoneMeeting.Value.Guid; } else { exceptionRow.SetChangedXPhoneMeetingNull(); }

                        // Example: an exception with no ResponseState under a definition whose
                        // ResponseState is 2 stores 2 on the exception.
                        if (sourceException.ResponseState != null) { exceptionRow.ResponseState = sourceException.ResponseState.Value; }
                        else if (!a_AppointmentDefinitionRow.IsResponseStateNull()) { exceptionRow.ResponseState = a_AppointmentDefinitionRow.ResponseState; /*INHERIT FROM DEFINITION*/ }
                        else { exceptionRow.SetResponseStateNull(); }

                        // Uses the state after inheritance, so an inherited ResponseState of 1
                        // also refreshes the changed member list.
                        if (!exceptionRow.IsResponseStateNull() && exceptionRow.ResponseState == 1)
                        {
                            if (sourceException.ChangedMembers != null)
                            {
                                long? memberListId = UpdateAppointmentMembersList(a_ctx, sourceException.ChangedMembers, !exceptionRow.IsChangedMemberListIdNull() ? exceptionRow.ChangedMemberListId : (long?)null);

                                if (memberListId != null)
                                {
                                    exceptionRow.ChangedMemberListId = memberListId.Value;
                                }
                                else
                                {
                                    exceptionRow.SetChangedMemberListIdNull();
                                }
                            }
                            else
                            {
                                // ChangedMembers is null, so any member list override is cleared.
                                exceptionRow.SetChangedMemberListIdNull();
                            }
                        }
                    }
                }

                // Delete all rows that are no longer present in the appointment.
                foreach (CalendarDataSetV01.CalendarAppointmentExceptionRow row in dbExceptions)
                {
                    // Rows added in this pass are always in the date list, so only stored
                    // exceptions whose date has disappeared are marked deleted.
                    if (!presentInSourceException.Contains(row.OriginalDate))
                    {
                        row.Delete();
                    }
                }

                // One adapter update writes the inserts, changes and deletions together.
                a_ctx.Adapter_AppointmentExceptions.Update(dbExceptions);
            }
        }


        /// <summary>Removes appointments in the database that no longer exist in the source calendar.</summary>
        /// <param name="a_ctx">Active synchronization context</param>
        /// <param name="a_PresentInSourceCalendar">IDs of the appointments that currently exist in the source calendar</param>
        /// <returns>Number of deleted rows</returns>
        private int DeleteAppointmentsNotExistingInSourceCalendar(CalendarDbSyncContext a_ctx, ICollection<string> a_PresentInSourceCalendar, SyncEventInt observers)
        {
            // Collected first and deleted only after the reader is closed, so no other command
            // runs on the connection while the reader is open.
            List<(string key, CalendarSyncSource sourceCalendar, string entryId)> deleted = new List<(string key, CalendarSyncSource sourceCalendar, string entryId)>();

            using (SqlCommand sqlCommand = a_ctx.CreateSqlCommand())
            {
                sqlCommand.CommandType = CommandType.Text;

                DateTime startOfSyncRangeUtc = a_ctx.SyncRangeStart_utc;
                // Clamped because SQL Server datetime cannot hold earlier values, and such a
                // parameter value would fail.
                if (startOfSyncRangeUtc < SqlDateTime.MinValue.Value)
                {
                    startOfSyncRangeUtc = SqlDateTime.MinValue.Value;
                }

                // Select all appointments of this source in the database that intersect with the sync range (i.e. sync boundaries)
                // and whose source key is not present in the source calendar.
                sqlCommand.CommandText = "SELECT " +
                                            "[DataSourceKey]," +
                                            "[DataSourceType]," +
                                            "[DataSourceEntryId] " +
                                            "FROM " +
                                            " [dbo].[CalendarAppointmentDefinition] " +
                                            "WHERE [UserGuid] = @userGuid AND [DataSourceType] = @dataSourceType " +
                                                $"AND [ClipEndUtc] > @StartOfSyncRangeUtc AND [ClipStartUtc] < @EndOfSyncRangeUtc";

                // Values are passed as parameters, not spliced into the command text.
                sqlCommand.Parameters.AddWithValue("@userGuid", a_ctx.UserGuid.Guid);
                sqlCommand.Parameters.AddWithValue("@dataSourceType", (byte)a_ctx.SourceCalendar.SyncSource);
                sqlCommand.Parameters.AddWithValue("@StartOfSyncRangeUtc", startOfSyncRangeUtc);
                sqlCommand.Parameters.AddWithValue("@EndOfSyncRangeUtc", a_ctx.SyncRangeEnd_utc);

                // A row qualifies when its clipped end is after the range start and its clipped
                // start is before the range end. Example: for a 10:00–12:00 range, a row from
                // 11:00 to 13:00 is selected, but a row from 12:00 to 13:00 is not.
                using (SqlDataReader dr = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    while (dr.Read())
                    {
                        var key = dr.GetString(0);
                        var sourceCalendar = (CalendarSyncSource)dr.GetByte(1);
                        var entryId = dr.GetString(2);

                        // Looked up in the caller's HashSet of keys kept in this sync.
                        if (!a_PresentInSourceCalendar.Contains(key))
                        {
                            deleted.Add((key, sourceCalendar, entryId));
                        }
                    }
                }
            }

            foreach (var (key, sourceCalendar, entryId) in deleted)
            {
                // Uses the source type read from the row, which equals the context's source
                // because of the WHERE clause.
                a_ctx.Adapter_AppointmentDefinitions.DeleteByKey(a_ctx.UserGuid.Guid, (byte)sourceCalendar, key);

                Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: Appointment '{key}' deleted from database ({sourceCalendar} EntryId='{entryId}')");

                observers?.NotifyItemDeleted(key, entryId);
            }

            // Returns the number of keys deleted, not the row counts reported by DeleteByKey.
            return deleted.Count;
        }

        /// <summary>
        /// Housekeeping pass on a pool thread. All three steps share one transaction, so a failure
        /// in any step rolls back the others. Exceptions are logged and never escape to the task.
        /// </summary>
        private void CleanUpDatabase()
        {
            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Start DB Clean-up");
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                ATDataConnection conn = ATDataServices.GetDBConnection("Main");

                if (!conn.IsSqlConnection)
                {
                    Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Database connection is not a SqlConnection. Abort DB Clean-up.");
                    return;
                }

                using (ATDataConnection.ATDataRunningAccess dataAccess = conn.StartDataAccess(enableTransactions: true))
                using (SqlConnection connection = conn.SqlConnection)
                using (CalendarDbSyncContext syncCtx = new CalendarDbSyncContext(connection, default(SourceCalendarIdentifier_t), IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // >>> Clean-up 1: Delete events of deleted users #40467
                        syncCtx.RetainHistoricLimit_utc = DateTime.UtcNow - TimeSpan.FromDays(RETAIN_OLD_APPOINTMENTS_FOR_DAYS);

                        List<Guid> deletedUserGuids;
                        using (SqlCommand cmd = syncCtx.CreateSqlCommand())
                        {
                            cmd.CommandType = CommandType.Text;
                            // Reads user ids across the whole table for all sources. Each id is
                            // checked against the user manager while the reader is still open.
                            cmd.CommandText = $"SELECT DISTINCT [UserGuid] FROM [XPDATA].[dbo].[CalendarAppointmentDefinition]";

                            deletedUserGuids = new List<Guid>();
                            using (SqlDataReader rowReader = cmd.ExecuteReader(CommandBehavior.Default))
                            {
                                while (rowReader.Read())
                                {
                                    var userGuid = rowReader.GetGuid(0);
                                    if (!UserManager.UserExists(new ATGuid(userGuid)))
                                    {
                                        deletedUserGuids.Add(userGuid);
                                    }
                                }
                            }
                        }

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up: Found {deletedUserGuids.Count} UserGuids for which no user exists");

                        // Deletes the rows of each missing user and sums the counts the adapter
                        // reports.
                        if (deletedUserGuids.Count > 0)
                        {
                            int count = 0;
                            foreach (Guid userGuid in deletedUserGuids)
                            {
                                count += syncCtx.Adapter_AppointmentDefinitions.DeleteByUserGuid(userGuid);
                            }

                            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up: Deleted {count} appointments for {deletedUserGuids.Count} no longer existing users");
                        }
                        // <<<

                        // >>> Clean-up 2: Delete old entries #46406

                        int result = syncCtx.Adapter_AppointmentDefinitions.DeleteByEndDateTimeUtc(syncCtx.RetainHistoricLimit_utc);
                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up: Deleted {result} old appointment entries (Limit='{syncCtx.RetainHistoricLimit_utc}')");
                        // <<<

                        // >>> CleanUp 3: Delete orphaned member lists #46749
                        using (SqlCommand cmd = syncCtx.CreateSqlCommand())
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "[dbo].[Calendar_DeleteOrphanedMembersLists]";

                            // ExecuteScalar returns the first column of the first row. The cast to
                            // int throws if that value is NULL or of another type, and the
                            // resulting exception rolls back the whole clean-up.
                            int count = (int)cmd.ExecuteScalar();
                            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up: Deleted {count} orphaned members lists");
                        }
                        // <<<

                        syncCtx.CommitTransaction();

                        sw.Stop();
                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up finished in {sw.ElapsedMilliseconds}ms");
                    }
                    catch (Exception ex)
                    {
                        Log.CalendarDb.ERROR(ex);

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Clean-up: Trying to rollback transaction");
                        try
                        {
                            // A failed rollback is only logged, and the method returns normally.
                            syncCtx.RollbackTransaction();
                        }
                        catch (Exception rollbackEx)
                        {
                            Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Transaction Rollback failed: {rollbackEx}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures that occur before the transaction exists, such as the
                // connection lookup.
                Log.CalendarDb.ERROR(ex);
            }

        }

#pragma warning disable CC0091 // Use static method: API must not be changed
        /// <summary>
        /// Syncs one appointment synchronously on the caller's thread, outside the queue. No
        /// deletion pass runs, so other stored appointments stay as they are. Returns the result
        /// together with the storage key.
        /// </summary>
        internal (CalendarSyncResult_t, string) AddOrUpdateAppointmentDefinition(ATGuid a_user,
                                                                                CalendarSyncSource a_source,
                                                                                CalendarSourceAppointment a_appointment)
#pragma warning restore CC0091 // Use static method
        {
            // Built only to describe this operation to observers; SyncDays 0 sets no sync range
            // here.
            CalendarAppointmentListData syncData = new CalendarAppointmentListData
            {
                SyncSource = a_source,
                SyncMethod = CalendarSyncMethod.Final,
                UserGuid = a_user,
                SyncDays = 0,
                ComplexAppointments = new List<CalendarSourceAppointment> { a_appointment },
            };

            CalendarSyncResult_t result = new CalendarSyncResult_t() { CountTotal = 1 };
            string id = null;
            SyncEventInt syncStartedEventArgs = null;

            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: {nameof(AddOrUpdateAppointmentDefinition)} for user {a_user}, CalendarSyncSource='{a_source}'");

            ATDataConnection conn;
            try
            {
                conn = ATDataServices.GetDBConnection("Main");
                if (!conn.IsSqlConnection)
                {
                    Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Database connection is not a SqlConnection. Abort {nameof(AddOrUpdateAppointmentDefinition)}.");

                    result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                    return (result, null);
                }
            }
            catch (Exception ex)
            {
                Log.CalendarDb.ERROR(ex);

                result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                return (result, null);
            }

            using (conn.StartDataAccess(enableTransactions: true))
            {
                using (SqlConnection connection = conn.SqlConnection)
                {
                    using (CalendarDbSyncContext syncCtx = new CalendarDbSyncContext(connection, new SourceCalendarIdentifier_t(a_user, a_source, default), IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            syncCtx.RetainHistoricLimit_utc = DateTime.UtcNow - TimeSpan.FromDays(RETAIN_OLD_APPOINTMENTS_FOR_DAYS);

                            EventHandler<SyncStartedEventArgs> syncStartHandler = CalendarSyncStart;
                            if (syncStartHandler != null)
                            {
                                syncStartedEventArgs = new SyncEventInt(syncCtx.SourceCalendar, syncData);
                                syncStartHandler(this, syncStartedEventArgs);
                                syncStartedEventArgs.NotifyStart();
                            }

                            Stopwatch sw = Stopwatch.StartNew();

                            result.CountProcessed++;

                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: AddOrUpdate Calendar Appointment (EntryID='{a_appointment.EntryId}')");
                            // No user override is passed, so the clip times are computed without
                            // one.
                            CalendarItemSyncResult_t itemResult = SynchronizeSingleAppointmentDefinition(syncCtx, a_appointment, out id);
                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: AddOrUpdate Calendar Appointment: SyncResult={itemResult} (EntryID='{a_appointment.EntryId}')");

                            switch (itemResult)
                            {
                                case CalendarItemSyncResult_t.Inserted: result.CountNew++; break;
                                case CalendarItemSyncResult_t.Modified: result.CountModified++; break;
                                case CalendarItemSyncResult_t.HistoricEvent: result.CountHistoric++; break;
                                case CalendarItemSyncResult_t.Error: result.CountErrors++; break;
                            }

                            // Observers receive the key even for Historic and Error results.
                            syncStartedEventArgs?.NotifyItemSynced(id, a_appointment, itemResult);

                            syncCtx.CommitTransaction();

                            sw.Stop();

                            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: {result.CountProcessed} appointments synchronized in {sw.ElapsedMilliseconds}ms. Result='{itemResult}', EntryID={a_appointment.EntryId}");
                        }
                        catch (Exception ex)
                        {
                            Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: {nameof(AddOrUpdateAppointmentDefinition)} failed: {ex}");

                            try
                            {
                                syncCtx.RollbackTransaction();
                                result.Status = CalendarSyncResult_t.Status_t.PreProcessedAndFailed;
                                Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Transaction Rolled back");
                            }
                            catch (Exception rollbackEx)
                            {
                                Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Transaction Rollback failed: {rollbackEx}");
                                result.Status = CalendarSyncResult_t.Status_t.ErrorLowLevel;
                            }
                        }

                        syncStartedEventArgs?.NotifyFinished(result);
                    }
                }
            }

            // id is null when the connection checks failed; otherwise it holds the computed key,
            // even after a rollback.
            return (result, id);
        }

#pragma warning disable CC0091 // Use static method: API must not be changed
        /// <summary>
        /// Derives the key the same way as the sync path, then deletes by that key.
        /// </summary>
        internal CalendarSyncResult_t DeleteAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment)
#pragma warning restore CC0091 // Use static method
        {
            if (string.IsNullOrWhiteSpace(a_appointment.EntryId))
            {
                // A blank EntryId is rejected before any database access.
                throw new ArgumentException(nameof(a_appointment));
            }

            // The hash algorithm is created and disposed on each call.
            using (HashAlgorithm hashAlg = CalendarDbSyncContext.CreateHashAlg())
            {
                string hash = hashAlg.ComputeStringHash(a_appointment.EntryId);

                return DeleteAppointmentDefinitionByKey(a_user, a_source, hash);
            }
        }

#pragma warning disable CC0091 // Use static method: API must not be changed
        /// <summary>
        /// Deletes the definition for this user, source type and key in one transaction.
        /// CountDeleted is whatever DeleteByKey reports, so it is 0 when nothing matched.
        /// </summary>
        internal CalendarSyncResult_t DeleteAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey)
#pragma warning restore CC0091 // Use static method
        {
            CalendarAppointmentListData syncData = new CalendarAppointmentListData
            {
                SyncSource = a_source,
                SyncMethod = CalendarSyncMethod.Final,
                UserGuid = a_user,
                SyncDays = 0,
            };

            CalendarSyncResult_t result = default;
            SyncEventInt syncStartedEventArgs = null;

            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: {nameof(DeleteAppointmentDefinitionByKey)} for user {a_user}, CalendarSyncSource='{a_source}', AppointmentKey='{a_appointmentKey}'");

            ATDataConnection conn;
            try
            {
                conn = ATDataServices.GetDBConnection("Main");
                if (!conn.IsSqlConnection)
                {
                    Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Database connection is not a SqlConnection. Abort {nameof(DeleteAppointmentDefinitionByKey)}.");

                    result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.CalendarDb.ERROR(ex);

                result.Status = CalendarSyncResult_t.Status_t.ErrorAppInternal;
                return result;
            }

            using (conn.StartDataAccess(enableTransactions: true))
            {
                using (SqlConnection connection = conn.SqlConnection)
                {
                    using (CalendarDbSyncContext syncCtx = new CalendarDbSyncContext(connection, new SourceCalendarIdentifier_t(a_user, a_source, default), IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            EventHandler<SyncStartedEventArgs> syncStartHandler = CalendarSyncStart;
                            if (syncStartHandler != null)
                            {
                                syncStartedEventArgs = new SyncEventInt(syncCtx.SourceCalendar, syncData);
                                syncStartHandler(this, syncStartedEventArgs);
                                syncStartedEventArgs.NotifyStart();
                            }

                            Stopwatch sw = Stopwatch.StartNew();

                            result.CountDeleted += syncCtx.Adapter_AppointmentDefinitions.DeleteByKey(a_user.Guid, (byte)a_source, a_appointmentKey);
                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: {result.CountDeleted} Appointments deleted from database (CalendarSyncSource='{a_source}', AppointmentKey='{a_appointmentKey}')");

                            // The entry id is null because only the key is known here.
                            syncStartedEventArgs?.NotifyItemDeleted(a_appointmentKey, null);

                            syncCtx.CommitTransaction();

                            sw.Stop();

                            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: {result.CountDeleted} appointments deleted from database in {sw.ElapsedMilliseconds}ms.");
                        }
                        catch (Exception ex)
                        {
                            Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: {nameof(DeleteAppointmentDefinitionByKey)} failed: {ex}");

                            try
                            {
                                syncCtx.RollbackTransaction();
                                result.Status = CalendarSyncResult_t.Status_t.PreProcessedAndFailed;
                                Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Transaction Rolled back");
                            }
                            catch (Exception rollbackEx)
                            {
                                Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Transaction Rollback failed: {rollbackEx}");
                                result.Status = CalendarSyncResult_t.Status_t.ErrorLowLevel;
                            }
                        }

                        syncStartedEventArgs?.NotifyFinished(result);
                    }
                }
            }

            return result;
        }

#pragma warning disable CC0091 // Use static method: API must not be changed
        /// <summary>
        /// Returns null when no row or several rows match. Unlike the other direct methods, it
        /// rethrows failures instead of reporting a status.
        /// </summary>
        internal CalendarSourceAppointment GetAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey)
#pragma warning restore CC0091 // Use static method
        {
            CalendarSourceAppointment result = null;

            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: {nameof(GetAppointmentDefinitionByKey)} for user {a_user}, CalendarSyncSource='{a_source}', AppointmentKey='{a_appointmentKey}'");

            ATDataConnection conn;
            try
            {
                conn = ATDataServices.GetDBConnection("Main");
                if (!conn.IsSqlConnection)
                {
                    throw new Exception("Database connection is not a SqlConnection");
                }
            }
            catch (Exception ex)
            {
                Log.CalendarDb.ERROR(ex);
                throw;
            }

            using (conn.StartDataAccess(enableTransactions: true))
            {
                using (SqlConnection connection = conn.SqlConnection)
                {
                    using (CalendarDbSyncContext syncCtx = new CalendarDbSyncContext(connection, new SourceCalendarIdentifier_t(a_user, a_source, CalendarSyncMethod.Final), IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            Stopwatch sw = Stopwatch.StartNew();

                            using (var ds = syncCtx.Adapter_AppointmentDefinitions.GetDataByDataSourceKey(a_user.Guid, (byte)a_source, a_appointmentKey))
                            {
                                // Exactly one row is required; duplicates give null rather than
                                // picking one.
                                if (ds.Rows.Count == 1)
                                {
                                    // Loaded through the same context and transaction, before the
                                    // commit.
                                    result = AUPCalendarDbClientImpl.LoadAppointmentDefinition(syncCtx, ds.Single(), true, true);
                                }
                            }

                            // Ends the transaction; this path only reads.
                            syncCtx.CommitTransaction();

                            sw.Stop();

                            Log.CalendarDb.TRACE(() => $"{nameof(CalendarDbManager)}: Appointment {result?.EntryId ?? "not"} found in database in {sw.ElapsedMilliseconds}ms");

                            return result;
                        }
                        catch (Exception ex)
                        {
                            Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: {nameof(GetAppointmentDefinitionByKey)} failed: {ex}");

                            try
                            {
                                syncCtx.RollbackTransaction();

                                Log.CalendarDb.INFO(() => $"{nameof(CalendarDbManager)}: Transaction Rolled back");
                            }
                            catch (Exception rollbackEx)
                            {
                                Log.CalendarDb.ERROR(() => $"{nameof(CalendarDbManager)}: Transaction Rollback failed: {rollbackEx}");
                            }

                            // Rethrown after the rollback so the caller sees the original error.
                            throw;
                        }
                    }
                }
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Set by Dispose; Start checks it and throws ObjectDisposedException once it is set.
        /// </summary>
        private bool disposedValue; // To detect redundant calls

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // ShutdownAndWait blocks until the worker has exited, so the queue is disposed
                // only after its consumer has stopped.
                if (disposing)
                {
                    // If the object is disposed without calling ShutdownAndWait() first, this call will
                    // shutdown the object and wait for the thread to stop.
                    ShutdownAndWait();

                    m_Queue.SafeDispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Compiled in only when DEBUG is defined. In other builds, calls to it are removed
        /// together with the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugOutput(CalendarAppointmentListData a_syncData)
        {
            if (a_syncData != null)
            {
                try
                {
                    // Relative file names, so the files land in the process's current directory
                    // and are overwritten on each call. Write errors are ignored.
                    using (StreamWriter sw = new StreamWriter("Calendar Sync Data.txt"))
                    {
                        StringBuilder sb = new StringBuilder();
                        CalendarSyncHelperFunctions.printObject(sb, a_syncData, null, null, 0, a_maxDepth: 5);

                        sw.WriteLine(sb);
                    }
                }
                catch (Exception)
                {
                }


                if (a_syncData.ComplexAppointments != null)
                {
                    try
                    {
                        // The window runs from 15 days before now to 15 days after now.
                        DateTime start = DateTime.UtcNow - TimeSpan.FromDays(15);
                        DateTime end = start + TimeSpan.FromDays(30);

                        var result = CalendarSourceAppointmentSplitter.Split(a_syncData.ComplexAppointments, start, end, false, true);

                        using (StreamWriter sw = new StreamWriter("Split Appointments.txt"))
                        {
                            // Sorted by start time so the dump reads in order.
                            foreach (var item in result.OrderBy(a => a.StartTime))
                            {
                                StringBuilder sb = new StringBuilder();
                                CalendarSyncHelperFunctions.printObject(sb, item, null, null, 0, a_maxDepth: 5);

                                sw.WriteLine(sb);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
#pragma warning restore IDE0060 // Remove unused parameter

        /// <summary>
        /// Null becomes an empty string, and longer strings are cut to their first a_maxLength
        /// characters. Example: "Meeting room" with a limit of 7 gives "Meeting".
        /// </summary>
        private static string LimitStringLength(string a_input, int a_maxLength)
        {
            if (a_input == null) { return string.Empty; }
            if (a_input.Length <= a_maxLength) { return a_input; }
            else
            {
                return a_input.Substring(0, a_maxLength);
            }
        }

        /// <summary>
        /// Args passed to CalendarSyncStart subscribers. It collects observers and hands each sync
        /// phase to them in registration order, along with the state each observer supplied.
        /// </summary>
        private class SyncEventInt : SyncStartedEventArgs
        {
            /// <summary>
            /// Not locked; in the code shown, registration and notification both happen on the
            /// thread that raises the event.
            /// </summary>
            private readonly List<(ICalendarSyncObserver observer, object state)> m_Observers = new List<(ICalendarSyncObserver observer, object state)>();

            public SyncEventInt(SourceCalendarIdentifier_t a_calId, CalendarAppointmentListData a_Data)
                : base(a_calId.SyncSource, a_calId.SyncMethod, a_calId.UserGuid, a_Data)
            {
                // Nothing to do.
            }

            public override void RegisterObserver(ICalendarSyncObserver a_observer, object a_state = null)
            {
                // Null observers are rejected at registration, so the notify loops need no checks.
                if (a_observer == null) { throw new ArgumentNullException(nameof(a_observer)); }
                m_Observers.Add((a_observer, a_state));
            }

            public void NotifyStart()
            {
                foreach ((ICalendarSyncObserver observer, object state) in m_Observers)
                {
                    observer.OnSyncStarted(SyncSource, SyncMethod, CalendarOwner, SyncData, state);
                }
            }

            public void NotifyItemSynced(string a_key, CalendarSourceAppointment a_item, CalendarItemSyncResult_t a_result)
            {
                foreach ((ICalendarSyncObserver observer, object state) in m_Observers)
                {
                    observer.OnItemSynced(a_key, a_item, a_result, state);
                }
            }

            public void NotifyItemDeleted(string a_key, string a_entryId)
            {
                foreach ((ICalendarSyncObserver observer, object state) in m_Observers)
                {
                    observer.OnItemDeleted(a_key, a_entryId, state);
                }
            }

            public void NotifyFinished(CalendarSyncResult_t a_result)
            {
                foreach ((ICalendarSyncObserver observer, object state) in m_Observers)
                {
                    observer.OnSyncFinished(a_result, state);
                }
            }
        }

        /// <summary>
        /// Set-style equality: every item of each collection must match some item of the other, and
        /// counts and duplicates are ignored. Example: recipients a, a, b equal stored entries a,
        /// b. Each side scans the other, so the cost grows with the product of the two sizes.
        /// </summary>
        private static bool CollectionsAreEqual<U, V>(IEnumerable<U> a_collection1, IEnumerable<V> a_collection2, Func<U, V, bool> a_compareFunc)
        {
            if (a_compareFunc == null) { throw new ArgumentNullException(nameof(a_compareFunc)); }
            if (ReferenceEquals(a_collection1, a_collection2)) { return true; } // Including null == null
            if (a_collection1 == null || a_collection2 == null) { return false; }

            return a_collection1.All(i1 => a_collection2.Any(i2 => a_compareFunc(i1, i2))) &&
                   a_collection2.All(i2 => a_collection1.Any(i1 => a_compareFunc(i1, i2)));
        }

        /// <summary>
        /// Applies the same cut used when storing, so a long address that was shortened on insert
        /// still matches its stored form. Null source values become empty strings before the
        /// comparison, which ignores case.
        /// </summary>
        private static bool Compare(CalendarMessageRecipient a_recipient, CalendarDataSetV01.CalendarAppointmentMemberListEntryRow a_memberRow, int a_eMailMaxLen, int a_NameMaxLen)
        {
            return string.Equals(LimitStringLength(a_recipient.SmtpAddress, a_eMailMaxLen), a_memberRow.eMail, StringComparison.InvariantCultureIgnoreCase) &&
                   string.Equals(LimitStringLength(a_recipient.DisplayName, a_NameMaxLen), a_memberRow.Name, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
