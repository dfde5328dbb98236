/*
 * Queues and applies two kinds of per-user appointment data, call forwarding and agent state,
 * through a telephony remote and a call-center client. The two IAUPDataServices implementations do
 * not apply an activation at once. They add or update a DataInfo entry per owner and identifier in
 * the shared m_listData container and wake one background worker thread. That thread polls about
 * once a second, runs entries whose delay has passed through the direct, unqueued Activate
 * methods, retries failures and drops entries that time out. Snapshots report the newest unexpired
 * queued entry before asking the back ends, and a per-owner provider record steers which back end
 * agent-state calls try. StartBatch, FinishBatch and IsBatchActive keep a per-owner counter, so
 * entries queued inside a batch are held back and then re-spaced in one pass when the outermost
 * FinishBatch runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>
	/// Every member is static, so all callers share one queue, one worker thread, one cached
	/// telephony remote and one cached call-center client.
	/// </summary>
	internal class Telephony
    {

        // Members

        private static readonly ATTLicense TelLicense = new("UserPresence", "TelLicense");

        /// <summary>
        /// The one worker thread running Worker; StartWorker replaces it, under the class-type
        /// lock, only when it is null or no longer alive.
        /// </summary>
        private static System.Threading.Thread m_worker = null;
        /// <summary>
        /// Manual-reset signal. StartWorker sets it after entries are queued, and Worker resets it
        /// under the list lock only when m_listData has become empty.
        /// </summary>
        private static readonly System.Threading.ManualResetEvent m_workerHasData = new System.Threading.ManualResetEvent(false);
        
        /// <summary>
        /// Retry limit per entry. A failed activation calls Update with null data, which adds one
        /// to m_retry and gives up once m_retry has reached this value, so an entry gets a first
        /// attempt plus two retries before it is marked timed out.
        /// </summary>
        private static readonly int m_retryActivate = 2;
        /// <summary>
        /// Ticks added to ATTCltRoot.TickCount when an entry is created or rescheduled, giving its
        /// earliest activation tick.
        /// </summary>
        private static readonly long m_ticksDelayActivate = IntUserPresenceServices.Instance.DelayActivate;
        /// <summary>
        /// Minimum tick gap between activations. Update keeps a rescheduled entry at least this far
        /// after its previous activation, and AutoDelay spaces the entries of a finished batch by
        /// it.
        /// </summary>
        private static readonly long m_ticksMinDiffBetweenActivate = IntUserPresenceServices.Instance.MinDiffBetweenActivate;
        /// <summary>
        /// How long in ticks an activated entry stays in the queue. Until then, snapshots return
        /// its data instead of reading the line; afterwards GetNextAction reports Timeout and the
        /// worker removes it.
        /// </summary>
        private static readonly long m_ticksTimeoutData = IntUserPresenceServices.Instance.TimeoutData;

        /// <summary>
        /// When false, StartBatch and FinishBatch return at once, so no counter rises above zero
        /// and IsBatchActive reports false for every owner.
        /// </summary>
        private static readonly bool m_enableBatchActivate = IntUserPresenceServices.Instance.EnableBatchActivate;

        /// <summary>
        /// Entries queued per owner while that owner's batch is open; Worker leaves these out of
        /// each pass until DoFinishBatch takes the owner's list out again.
        /// </summary>
        private static readonly ConcurrentDictionary<ATGuid, ATThreadSafeList<DataInfo>> m_tableDataBatch = new();
        /// <summary>
        /// Per-owner batch nesting depth; a value above zero means a batch is open.
        /// </summary>
        private static readonly ConcurrentDictionary<ATGuid, int> m_refDataBatch = new();

        /// <summary>
        /// Which back end last confirmed an owner's agent login. Any lets agent-state calls try the
        /// call center first and then the CTI agent line; CallCenter or CTI limits them to that one
        /// side.
        /// </summary>
        public enum AgentProvider
        {
            Any = 0,
            CallCenter = 1,
            CTI = 2
        }

        /// <summary>
        /// A missing entry is read as Any. Login paths record a provider, logoff removes the entry,
        /// and a snapshot that finds the agent logged off also removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<ATGuid, AgentProvider> m_userActiveAgentProvider = new();
        /// <summary>
        /// Null removes the owner's entry, any other value adds or replaces it. A trace line is
        /// written on removal, on addition and on a change of value, and the caller-info parameters
        /// make that line point at the code that asked for the change.
        /// </summary>
        internal static void SetActiveAgentProvider(ATGuid a_ownerGuid, AgentProvider? a_provider = null, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (a_provider is null)
            {
                AgentProvider provider;
                if (m_userActiveAgentProvider.TryRemove(a_ownerGuid, out provider))
                {
                    Log.Module.TRACE(() => $"SetActiveAgentProvider(ownerGuid={a_ownerGuid}): Removed provider={provider}", ATLogEventType.Trace, ATLogLevel.Max, a_memberName, a_filePath, a_lineNumber);
                }
            }
            else
            {
                string action = "Add";
                // The update delegate runs only when the key already exists and may run more than
                // once under contention; it clears action when the stored value already equals the
                // new one, so re-setting the same provider writes no trace.
                var provider = m_userActiveAgentProvider.AddOrUpdate(a_ownerGuid, a_provider.Value, (k, v) =>
                {
                    action = v == a_provider.Value ? null : "Update";
                    return a_provider.Value;
                });
                if (action is not null)
                {
                    Log.Module.TRACE(() => $"SetActiveAgentProvider(ownerGuid={a_ownerGuid}): {action} provider={provider}", ATLogEventType.Trace, ATLogLevel.Max, a_memberName, a_filePath, a_lineNumber);
                }
            }
        }

        /// <summary>
        /// Thin forward to the container so both container kinds share one lookup; every caller in
        /// this class already holds m_listData.SyncRoot.
        /// </summary>
        private static DataInfo FindLastDataInfo(IDataInfoContainer a_list, ATGuid a_ownerGuid, String a_identifier)
        {
            return a_list.FindLastDataInfo(a_ownerGuid, a_identifier);
        }

        /// <summary>
        /// Reports whether the entry sits in its owner's open batch list. The read goes through
        /// AddOrUpdate, so an owner with no batch list gets an empty one as a side effect; a later
        /// DoFinishBatch removes that list and returns because it is empty.
        /// </summary>
        private static bool BatchDataContains(DataInfo a_data)
        {
            if (a_data == null)
                return false;
            bool found = false;
            m_tableDataBatch.AddOrUpdate(
                a_data.OwnerGuid,
                key => new ATThreadSafeList<DataInfo>(),
                (key, list) => { found = list.Contains(a_data); return list; }
            );
            return found;
        }

        /// <summary>
        /// Appends the entry to its owner's batch list, creating the list with the entry in it when
        /// the owner has none yet.
        /// </summary>
        private static void BatchDataAdd(DataInfo a_data)
        {
            if (a_data == null)
                return;
            m_tableDataBatch.AddOrUpdate(
                a_data.OwnerGuid,
                key => new ATThreadSafeList<DataInfo> { a_data },
                (key, list) => { list.Add(a_data); return list; }
            );
        }

        /// <summary>
        /// Releases an owner's held entries: it takes the batch list, orders it with SortDataInfo,
        /// spaces the activation ticks with AutoDelay and moves the entries behind the owner's
        /// other queued entries. All of this runs under the list lock, so Worker sees the new order
        /// in its next pass. Exceptions are swallowed and leave the entries where they were.
        /// </summary>
        private static void DoFinishBatch(ATGuid a_ownerGuid)
        {
            try
            {
                // Removing the batch list before the rest runs means BatchDataContains stops
                // hiding these entries from Worker from this point on.
                if (!m_tableDataBatch.TryRemove(a_ownerGuid, out ATThreadSafeList<DataInfo> list) || list.Count == 0)
                    return;
                try
                {
                    // SortDataInfo copies the list before sorting starts, so its tie-breaker is
                    // the order in which the entries were added to the batch.
                    list.Sort(new SortDataInfo(list));
                    lock (m_listData.SyncRoot)
                    {
                        // The first entry keeps its own activation tick; each later entry is
                        // spaced from the tick AutoDelay returned for the one before it, so three
                        // entries form a chain rather than all being measured from the first.
                        long lastActivated = 0;
                        foreach (DataInfo di in list)
                        {
                            if (lastActivated == 0)
                                lastActivated = di.TicksActivate;
                            else
                                lastActivated = di.AutoDelay(lastActivated);
                            // Each entry is removed here and re-added below as a group, which puts
                            // the sorted entries after any other entries of the owner, where
                            // FindLastDataInfo looks first.
                            m_listData.Remove(di);
                        }
                        m_listData.AddRange(list);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a worker if none is alive and then sets the signal on every call, so a thread
        /// blocked in WaitOne wakes to see the new entries. Locking on the type object keeps two
        /// callers from starting two threads.
        /// </summary>
        private static void StartWorker()
        {
            try
            {
                lock (typeof(Telephony))
                {
                    if (m_worker == null || !m_worker.IsAlive)
                    {
                        m_worker = new System.Threading.Thread(Worker);
                        // A background thread does not keep the process running when the other
                        // threads end.
                        m_worker.IsBackground = true;
                        m_worker.Start();
                    }
                    m_workerHasData.Set();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Endless loop: it waits for the signal and then runs one pass about every second until
        /// the queue is empty. A pass snapshots the queue without batched entries and asks each
        /// entry for its next action. Due activations run outside the list lock, timed-out entries
        /// are removed, and older entries of the same owner and identifier absorb the newest one's
        /// data.
        /// </summary>
        private static void Worker()
        {
            // Runs once at thread start, so activations do not start with an authentication call
            // context already on this thread; each Activate method pushes its own impersonation.
            Security.AuthenticationCallContext.DeleteContext();

            try
            {
                while (true)
                {
                    // Blocks only while the signal is reset, which happens only inside this method
                    // when the queue drains.
                    m_workerHasData.WaitOne();

                    // The try sits inside the inner loop, so an exception in a pass is swallowed
                    // and the next pass begins at once, without the one-second sleep.
                    while (true)
                        try
                        {
                            List<DataInfo> data = null;
                            lock (m_listData.SyncRoot)
                            {
                                // The copy lets the slow activation calls run without the list
                                // lock held; batched entries are left out of this pass only, not
                                // out of the queue.
                                data = m_listData.Snapshot();
                                data.RemoveAll(x => BatchDataContains(x));
                            }

                            // One tick value for the whole pass, so every entry in it is judged
                            // against the same time.
                            long tickNow = ATTCltRoot.TickCount;
                            foreach (DataInfo di in data)
                            {
                                DataInfo.Action action = DataInfo.Action.None;
                                // The raised lock count makes a concurrent Update with checking
                                // refuse, so a new request queued while this entry runs gets a new
                                // entry instead of changing this one.
                                di.Lock();
                                try
                                {
                                    // GetNextAction records tickNow as the activation tick when
                                    // the entry is due, so the same entry is not activated again
                                    // in the next pass.
                                    action = di.GetNextAction(tickNow);
                                    if (action == DataInfo.Action.Activate)
                                    {
                                        // Runs the change itself through ActivateCallForwarding or
                                        // ActivateAgentState with queuing off.
                                        if (!di.Activate())
                                        {
                                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.Worker", di.Trace("activate failed", null));
                                            // With false, UpdateAfterActionError reschedules the
                                            // entry as a retry; once the retries are used up it
                                            // marks the entry timed out, and switching the action
                                            // to Timeout removes it below.
                                            if (!di.UpdateAfterActionError(false))
                                            {
                                                action = DataInfo.Action.Timeout;
                                            }
                                        }
                                        else
                                        {
                                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.Worker", di.Trace("activate succeeded", null));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.Worker", di.Trace("error", ex));                                    
                                    // An exception ends the entry at once: it is forced to timed
                                    // out with no retry and removed below.
                                    di.UpdateAfterActionError(true);
                                    action = DataInfo.Action.Timeout;
                                }
                                finally
                                {
                                    di.UnLock();
                                }
                                // The continue inside the lock block leaves the lock and skips the
                                // merge step for an entry that has just been removed.
                                if (action == DataInfo.Action.Timeout)
                                {
                                    lock (m_listData.SyncRoot)
                                    {
                                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.Worker", di.Trace("timeout", null));
                                        m_listData.Remove(di);
                                        continue;
                                    }
                                }
                                // Merges newer entries into this one. Example: entries A then B
                                // exist for the same owner and identifier and A is processed; A
                                // takes B's data and a fresh schedule and B is removed. The loop
                                // repeats until A is itself the newest entry or Update refuses,
                                // for instance because A has timed out.
                                lock (m_listData.SyncRoot)
                                {
                                    for (; ; )
                                    {
                                        DataInfo lastDI = FindLastDataInfo(m_listData, di.OwnerGuid, di.Identifier);
                                        if (lastDI == null || di == lastDI || !di.Update(lastDI.Data))
                                            break; // for
                                        m_listData.Remove(lastDI);
                                    }
                                }
                            }
                            // The count is checked under the same lock that queuing code holds
                            // while adding, and StartWorker sets the signal only after that add.
                            // An entry added after the reset therefore wakes the worker again.
                            // Held batch entries still count here, so polling continues while a
                            // batch is open.
                            lock (m_listData.SyncRoot)
                            {
                                if (m_listData.Count == 0)
                                {
                                    m_workerHasData.Reset();
                                    break; // while
                                }
                            }
                            // Poll interval; activation and timeout ticks are acted on only at
                            // this one-second step.
                            System.Threading.Thread.Sleep(1000);
                        }
                        catch
                        {
                        }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // An abort is logged and cancelled with ResetAbort; the method then returns and
                // the thread ends, and the next StartWorker sees it is no longer alive and starts
                // a new one.
                Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.Telephony.Worker", "thread finished");
                System.Threading.Thread.ResetAbort();
            }
        }

        // TelephonyProvider

        private static ATTRemote m_telephonyRemote = null;
        /// <summary>
        /// Returns the cached remote while it reports connected. Otherwise it builds a new one and
        /// caches it only if it is connected, so an unconnected remote is handed to the caller but
        /// not kept, and the next access tries again.
        /// </summary>
        private static ATTRemote TelephonyRemote
        {
            get
            {
                var telephonyRemote = m_telephonyRemote;
                if (telephonyRemote != null && telephonyRemote.IsConnected)
                    return telephonyRemote;
                telephonyRemote = new ATTRemote(ATObjectFactory.Instance.ServerObjects, TelLicense);
                if (telephonyRemote.IsConnected)
                    m_telephonyRemote = telephonyRemote;
                return telephonyRemote;
            }
        }

        // CallCenterProvider

        private static ATCallCenterClientInfoService m_callCenter = null;
        /// <summary>
        /// Returns the cached client while it is connected. A stale client is unhooked from the
        /// agent event, disposed and cleared. A new client is then built and, if it is not yet
        /// connected, Connect is tried; on success it is cached and subscribed. A failed Connect is
        /// only logged and the new client is returned anyway, and callers wrap their use of it in
        /// try blocks.
        /// </summary>
        private static ATCallCenterClientInfoService CallCenter
        {
            get
            {
                ATCallCenterClientInfoService callCenter = m_callCenter;
                if (callCenter != null && callCenter.IsConnected)
                    return callCenter;

                if (callCenter != null)
                {
                    callCenter.OnAgentInfoEvent -= CallCenterOnAgentInfoEvent;
                    ATCSServices.SafeDispose(callCenter);
                    // Clears the field only if it still holds this stale client, so a client
                    // another thread has cached in the meantime is kept.
                    Interlocked.CompareExchange(ref m_callCenter, null, callCenter);
                }

                callCenter = new ATCallCenterClientInfoService(ATObjectFactory.Instance.ServerObjects, Log.Module);
                if (!callCenter.IsConnected)
                {
                    try
                    {
                        callCenter.Connect();
                        // Caching and subscribing happen only after Connect returns, so a client
                        // whose Connect threw is neither cached nor wired to the event handler.
                        Interlocked.Exchange(ref m_callCenter, callCenter);
                        callCenter.OnAgentInfoEvent += CallCenterOnAgentInfoEvent;
                    }
                    catch (System.Exception ex)
                    {
                        Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.CallCenter", ex);
                    }
                }

                return callCenter;
            }
        }

        /// <summary>
        /// Reacts when an agent is added to its first queue. If the user has an enabled agent-state
        /// appointment whose action is login, and the provider record allows the call center, a
        /// background task moves the agent from Maintenance to Available. Other event types, and a
        /// FirstAgentQueue that is not true, are ignored.
        /// </summary>
        private static void CallCenterOnAgentInfoEvent(object sender, EventArgs e)
        {
            try
            {
                if (e is ATCallCenterAgentInfoAddedEventArgs added)
                {
                    if (added.FirstAgentQueue == true)
                    {
                        // The as cast gives null both for a missing presence and for one of
                        // another type, and either case ends the handler.
                        AUPUserPresence userPresence = IntUserPresenceServices.Instance.GetUserPresence(added.ID) as AUPUserPresence;
                        if (userPresence == null)
                            return;
                            
                        var found = userPresence.FindAppointmentByAppointmentData<IAUPAppointmentDataAgentState>(AUPAppointmentDataType.AgentState, a => a.Enabled && a.AgentStateAction == AUPAgentStateAction.Login);
                        // Without a provider entry nothing is scheduled, so an owner whose record
                        // was cleared by a logoff or by a logged-off snapshot is left as it is.
                        if (found.HasValue && m_userActiveAgentProvider.TryGetValue(added.ID, out AgentProvider agentProvider))
                        {
                            if (agentProvider == AgentProvider.Any || agentProvider == AgentProvider.CallCenter)
                            {
                                // Runs off the event thread so the delay does not hold up event
                                // delivery; the task has its own catch because nothing awaits it.
                                Task.Run(async () =>
                                {
                                    try
                                    {
                                        // hack - wait until agent is for sure "not busy"
                                        // this fixes:
                                        //   1. SetAgentState(Maintenance) in Task.Run by the other appointment
                                        //   2. calls from both clients to set Available will be ignored
                                        await Task.Delay(2000).ConfigureAwait(false);
                                        // The state is read again after the delay and changed only
                                        // from Maintenance. On that change CallCenter is recorded
                                        // as the provider, while an agent found in any other state
                                        // is only logged.
                                        var agentState = CallCenter.GetAgentState(added.ID);
                                        if (agentState == ATCallCenterAgentSimpleState.Maintenance)
                                        {
                                            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.Telephony.CallCenterOnAgentInfoEvent", TraceArguments("SetAgentState 'Available' pending", added.ID, null, null));
                                            CallCenter.SetAgentState(added.ID, ATCallCenterAgentSimpleState.Available);
                                            SetActiveAgentProvider(added.ID, AgentProvider.CallCenter);
                                        }
                                        else
                                        {
                                            Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.Telephony.CallCenterOnAgentInfoEvent", TraceArguments("SetAgentState skipped", added.ID, $"agentState={agentState}", null));
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.CallCenterOnAgentInfoEvent", TraceArguments("error", added.ID, null, ex));
                                    }
                                });
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.CallCenterOnAgentInfoEvent", ex);
            }
        }


        // local parameter
        private static readonly ImplCallForwarding m_implCallForwarding = new();
        private static readonly ImplAgentState m_implAgentState = new();
        
        /// <summary>
        /// Builds this class's log text: an optional heading line, the owner, the data object and
        /// an optional exception, one per line. A null heading leaves the first line out.
        /// </summary>
        private static ATFormatString TraceArguments(string a_text, ATGuid a_ownerGuid, object a_data, System.Exception a_ex)
        {
            if (a_text == null)
            {
                if (a_ex == null)
                    return ATFormatString.CreateForLogging("OwnerGuid: {0}\r\n{1}", a_ownerGuid, a_data);
                return ATFormatString.CreateForLogging("OwnerGuid: {0}\r\n{1}\r\n{2}", a_ownerGuid, a_data, a_ex.ToString());
            }

            if (a_ex == null)
                return ATFormatString.CreateForLogging("{0}\r\nOwnerGuid: {1}\r\n{2}", a_text, a_ownerGuid, a_data);
            return ATFormatString.CreateForLogging("{0}\r\nOwnerGuid: {1}\r\n{2}\r\n{3}", a_text, a_ownerGuid, a_data, a_ex);
        }

        // CallForwarding

        private class ImplCallForwarding : IAUPDataServices
        {
            /// <summary>
            /// Must match the key GetDataServices uses and the identifier the queue lookups use for
            /// call-forwarding entries.
            /// </summary>
            public string Identifier
            {
                get { return "CallForwarding"; }
            }

            /// <summary>
            /// Reads with the queue enabled, so a pending or recently applied change is reported
            /// before the live line state.
            /// </summary>
            public AUPAppointmentData Snapshot(ATGuid a_ownerGuid)
            {
                return SnapshotCallForwarding(a_ownerGuid, true);
            }
            /// <summary>
            /// The cast runs before InitCallForwarding's try, so data of another type throws
            /// InvalidCastException here instead of giving false.
            /// </summary>
            public bool InitData(ATGuid a_ownerGuid, AUPAppointmentData a_data)
            {
                return InitCallForwarding(a_ownerGuid, (AUPCallForwarding)a_data);
            }
            /// <summary>
            /// Only queues the request; the worker later applies it through the direct path.
            /// </summary>
            public bool Activate(ATGuid a_ownerGuid, AUPAppointmentData a_data)
            {
                return ActivateCallForwarding(a_ownerGuid, (AUPCallForwarding)a_data, true);
            }
            public StringCollection GetCaps(ATGuid a_ownerGuid, ATGuid a_creatorGuid, TimeSpan? a_timeout = default)
            {
                return GetForwardingCaps(a_ownerGuid, a_creatorGuid, a_timeout);
            }
            /// <summary>
            /// Passes true, so the permission check impersonates owner and creator itself.
            /// </summary>
            public bool MayActivate(ATGuid a_ownerGuid, ATGuid a_creatorGuid)
            {
                return MayActivateCallForwarding(a_ownerGuid, a_creatorGuid, true);
            }

        }

        /// <summary>
        /// Stores the forwarding number, translated by the telephony remote to compact form, in
        /// ForwardingNumberHash while the owner is impersonated; an empty number leaves the hash
        /// untouched. An empty owner guid throws; any later failure, null data included, is logged
        /// and gives false.
        /// </summary>
        private static bool InitCallForwarding(ATGuid a_ownerGuid, AUPCallForwarding a_data)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                if (a_data.ForwardingNumber.Length > 0)
                {
                    ATTRemote telRemote = TelephonyRemote;

                    bool bSetImpersonation = Services.AutoImpersonateForFreeAccess(a_ownerGuid);
                    try
                    {
                        a_data.ForwardingNumberHash = telRemote.TranslateNumber(a_ownerGuid, null, a_data.ForwardingNumber, enumCallNumberFormat.COMPACT);
                    }
                    finally
                    {
                        // The token is popped only when AutoImpersonateForFreeAccess reported
                        // pushing one, and the finally keeps the authentication stack balanced
                        // even when TranslateNumber throws.
                        if (bSetImpersonation)
                            ATAuthenticationServices.PopAuthenticationToken();
                    }
                }

                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.InitCallForwarding", TraceArguments("done", a_ownerGuid, a_data, null));
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.InitCallForwarding", TraceArguments("error", a_ownerGuid, a_data, ex));
            }
            return false;
        }

        /// <summary>
        /// With a_bQueue true it records the request in the queue, wakes the worker and returns
        /// true. With it false, as the worker calls it, it compares the request with the live line
        /// state and sends a forwarding list to the telephony remote. The worker treats false as a
        /// failed attempt and retries it.
        /// </summary>
        private static bool ActivateCallForwarding(ATGuid a_ownerGuid, AUPCallForwarding a_data, bool a_bQueue)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                if (a_bQueue)
                {
                    lock (m_listData.SyncRoot)
                    {
                        // An existing entry is reused when Update accepts the data. Update refuses
                        // while the worker holds the entry or after the entry timed out; then a
                        // new entry is appended, and FindLastDataInfo returns it from now on.
                        var lastDI = FindLastDataInfo(m_listData, a_ownerGuid, "CallForwarding");
                        if (lastDI == null || !lastDI.Update(a_data))
                        {
                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateCallForwarding", TraceArguments(lastDI != null ? "info update failed" : "info is null", a_ownerGuid, a_data, null));

                            lastDI = new DataInfo(a_ownerGuid, a_data);
                            m_listData.Add(lastDI);
                        }

                        // While the owner's batch is open, the entry is also put into the batch
                        // table, so Worker skips it until FinishBatch.
                        IsBatchActive(lastDI.OwnerGuid, b => { if (b) BatchDataAdd(lastDI); });
                    }
                    StartWorker();
                    return true;
                }

                AUPCallForwarding cur;
                try
                {
                    // An exception here, mainly the AUPException raised when the owner has no line
                    // address, counts as done, so the worker does not retry. A null snapshot,
                    // which any other snapshot failure gives, returns false and is retried.
                    cur = SnapshotCallForwarding(a_ownerGuid, false);
                }
                catch (System.Exception)
                {
                    return true;
                }
                if (cur == null)
                {
                    return false;
                }

                // Nothing is sent when the line already matches the requested data.
                if (cur.CompareActiveData(a_data))
                {
                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateCallForwarding", TraceArguments("canceled", a_ownerGuid, a_data, null));
                    return true;
                }

                ATTForwardData fwd = null;
                // Maps the requested type to one feature entry. Values not listed here, off among
                // them, leave fwd null, and a null list is then passed to SetLineFeatureForward
                // below.
                switch (a_data.ForwardingType)
                {
                    case "no_change":
                        return true;
                    case "fwd_busy":
                    case "fwd_time":
                        // These two types are rejected as unsupported; the false result makes the
                        // worker retry them until the retries run out.
                        Log.Module.Fail("CALBEREL.Atlas.UserPresence.Telephony.ActivateCallForwarding", "unsupported");
                        return false;
                    case "busy":
                        fwd = new ATTForwardData(enumFeatures.CALLRINGBACK, enumFeatureStates.STATE_FORWARD_BUSY);
                        break;
                    case "fwd_internal":
                        fwd = new ATTForwardData(enumFeatures.CALLFORWARD, enumFeatureStates.STATE_FORWARD_BUSY);
                        fwd.Flags = enumFeatureForwardFlags.FORWARD_INTERNAL;
                        break;
                    case "fwd_external":
                        fwd = new ATTForwardData(enumFeatures.CALLFORWARD, enumFeatureStates.STATE_FORWARD_BUSY);
                        fwd.Flags = enumFeatureForwardFlags.FORWARD_EXTERNAL;
                        break;
                    case "fwd_all":
                        fwd = new ATTForwardData(enumFeatures.CALLFORWARD, enumFeatureStates.STATE_FORWARD_BUSY);
                        fwd.Flags = enumFeatureForwardFlags.FORWARD_EXTERNAL | enumFeatureForwardFlags.FORWARD_INTERNAL;
                        break;
                }

                ATTForwardDataList fwdList = null;
                if (fwd != null)
                {
                    // The chosen feature is sent together with the other feature disabled, so this
                    // call leaves at most one of them on. Ringback adds a disabled forward entry,
                    // and a forward entry takes the target number and adds a disabled ringback
                    // entry.
                    fwdList = new ATTForwardDataList {fwd};
                    if (fwd.Type == enumFeatures.CALLRINGBACK)
                    {
                        fwdList.Add(new ATTForwardData(enumFeatures.CALLFORWARD, enumFeatureStates.STATE_DISABLE));
                    }
                    else if (fwd.Type == enumFeatures.CALLFORWARD)
                    {
                        fwd.ForwardNumber = new ATTCallNumber(a_data.ForwardingNumber);
                        fwdList.Add(new ATTForwardData(enumFeatures.CALLRINGBACK, enumFeatureStates.STATE_DISABLE));
                    }
                }

                // The remote is called under the owner's impersonation; the finally pops the token
                // only when one was pushed.
                var telephony = TelephonyRemote;
                bool bImpersonateSet = Services.AutoImpersonateForFreeAccess(a_ownerGuid);
                try
                {
                    telephony.SetLineFeatureForward(a_ownerGuid, null, fwdList);
                }
                finally
                {
                    if (bImpersonateSet)
                        ATAuthenticationServices.PopAuthenticationToken();
                }

                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateCallForwarding", TraceArguments("done", a_ownerGuid, a_data, null));
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.ActivateCallForwarding", TraceArguments("error", a_ownerGuid, a_data, ex));
            }
            return false;
        }

        /// <summary>
        /// Returns a clone of the newest unexpired queued entry when the queue is enabled.
        /// Otherwise it reads the forwarding caps and state from the line and builds an
        /// AUPCallForwarding whose type is off, busy, fwd_internal, fwd_external or fwd_all. An
        /// owner without a line address raises AUPException to the caller; any other error is
        /// logged and gives null.
        /// </summary>
        private static AUPCallForwarding SnapshotCallForwarding(ATGuid a_ownerGuid, bool a_bEnableQueue)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                lock (m_listData.SyncRoot)
                {
                    if (a_bEnableQueue)
                    {
                        DataInfo lastDI = FindLastDataInfo(m_listData, a_ownerGuid, "CallForwarding");
                        if (lastDI != null && !lastDI.IsTimeout)
                            return (AUPCallForwarding)lastDI.Data.Clone();
                    }
                }

                ATTForwardDataList fwdDataList = null;
                enumFeatures fwdType = default;
                enumFeatureForwardFlags fwdFlags = default;
                bool fwdReadOnly = false;
                var telephony = TelephonyRemote;
                bool bImpersonateSet = Services.AutoImpersonateForFreeAccess(a_ownerGuid);
                try
                {
                    try
                    {
                        telephony.GetLineFeatureForwardCaps(a_ownerGuid, null, ref fwdType, ref fwdFlags, ref fwdReadOnly);
                        // The forwarding state is read only when the caps include forward or
                        // ringback; otherwise fwdDataList stays null and the result is off.
                        if ((fwdType & (enumFeatures.CALLFORWARD | enumFeatures.CALLRINGBACK)) != 0)
                            telephony.GetLineFeatureForward(a_ownerGuid, null, ref fwdDataList, ref fwdFlags, ref fwdReadOnly);
                    }
                    catch (ATTCallException ex)
                    {
                        // A call error on a line without an address becomes AUPException, which
                        // the outer catch rethrows; with an address the original exception is
                        // rethrown and the outer catch turns it into null.
                        string addr = string.Empty;
                        if (telephony != null)
                            addr = telephony.GetLineAddress(a_ownerGuid, null);
                        if (string.IsNullOrEmpty(addr))
                        {
                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.SnapshotCallForwarding", TraceArguments("canceled", a_ownerGuid, null, ex));
                            throw new AUPException();
                        }
                        throw;
                    }
                }
                finally
                {
                    if (bImpersonateSet)
                        ATAuthenticationServices.PopAuthenticationToken();
                }

                // Starting from off and enabled means a line with no active forward or ringback
                // entry reports off.
                AUPCallForwarding fwdDataCur = new AUPCallForwarding();
                fwdDataCur.ForwardingType = "off";
                fwdDataCur.Enabled = true;
                ATTForwardData fwd = null;
                if (fwdDataList != null)
                {
                    // Only entries in the forward-busy state count. A forward entry wins at once,
                    // while a ringback entry is kept only until a forward entry turns up, so with
                    // both on the result is a forward type.
                    foreach (ATTForwardData fwdDataTmp in fwdDataList)
                    {
                        if (fwdDataTmp.State == enumFeatureStates.STATE_FORWARD_BUSY)
                        {
                            if (fwdDataTmp.Type == enumFeatures.CALLFORWARD)
                            {
                                fwd = fwdDataTmp;
                                break;
                            }
                            if (fwdDataTmp.Type == enumFeatures.CALLRINGBACK)
                            {
                                if (fwd == null)
                                    fwd = fwdDataTmp;
                            }
                        }
                    }
                }

                if (fwd != null)
                {
                    if (fwd.Type == enumFeatures.CALLFORWARD)
                    {
                        // External alone gives fwd_external and internal alone gives fwd_internal;
                        // both flags or neither give fwd_all.
                        if ((fwd.Flags & enumFeatureForwardFlags.FORWARD_EXTERNAL) != 0 && (fwd.Flags & enumFeatureForwardFlags.FORWARD_INTERNAL) == 0)
                        {
                            fwdDataCur.ForwardingType = "fwd_external";
                        }
                        else if ((fwd.Flags & enumFeatureForwardFlags.FORWARD_EXTERNAL) == 0 && (fwd.Flags & enumFeatureForwardFlags.FORWARD_INTERNAL) != 0)
                        {
                            fwdDataCur.ForwardingType = "fwd_internal";
                        }
                        else
                        {
                            fwdDataCur.ForwardingType = "fwd_all";
                        }
                        fwdDataCur.ForwardingNumber = fwd.ForwardNumber.GetCallNumber(enumCallNumberFormat.NUMBER);
                        // The current number is hashed with the same compact format
                        // InitCallForwarding stores in the requested data.
                        fwdDataCur.ForwardingNumberHash = telephony.TranslateNumber(a_ownerGuid, null, fwdDataCur.ForwardingNumber, enumCallNumberFormat.COMPACT);
                    }
                    else if (fwd.Type == enumFeatures.CALLRINGBACK)
                    {
                        fwdDataCur.ForwardingType = "busy";
                    }
                }

                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.SnapshotCallForwarding", TraceArguments(null, a_ownerGuid, fwdDataCur, null));
                return fwdDataCur;
            }
            catch (System.Exception ex)
            {
                if (ex is AUPException)
                    throw;
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.SnapshotCallForwarding", TraceArguments("error", a_ownerGuid, null, ex));
            }
            return null;
        }

        /// <summary>
        /// The owner and the two system user guids pass at once. Anyone else needs at least one of
        /// the two forwarding permissions on the owner's line. The check impersonates owner and
        /// creator when a_bImpersonate is true; callers that have impersonated already pass false.
        /// Errors give false.
        /// </summary>
        private static bool MayActivateCallForwarding(ATGuid a_ownerGuid, ATGuid a_creatorGuid, bool a_bImpersonate)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));
            if (a_ownerGuid == a_creatorGuid)
                return true;
            if (a_creatorGuid == ATServices.UserXSSystemGuid || a_creatorGuid == ATServices.UserXSExternalSystemAccessGuid)
                return true;

            try
            {
                string[] access = { "VirtualLine.SetForwardingExternal", "VirtualLine.SetForwardingInternal" };
                bool[] accessResult;

                var telephony = TelephonyRemote;
                bool bImpersonateSet = a_bImpersonate && Services.AutoImpersonateForSafeAccess(a_ownerGuid, a_creatorGuid);
                try
                {
                    telephony.AccessCheck(a_ownerGuid, null, access, out accessResult);
                    // The results come back in the order of the access array, so one granted
                    // permission is enough.
                    return accessResult[0] || accessResult[1];
                }
                finally
                {
                    if (bImpersonateSet)
                        ATAuthenticationServices.PopAuthenticationToken();
                }
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.MayActivateCallForwarding", TraceArguments("error", a_ownerGuid, a_creatorGuid, ex));
            }
            return false;
        }

        /// <summary>
        /// Lists the forwarding type strings the creator may choose for the owner's line. Null
        /// means not permitted, timed out or failed. A read-only line still yields off, as long as
        /// off is among AUPCallForwarding.ForwardingTypesEx.
        /// </summary>
        private static StringCollection GetForwardingCaps(ATGuid a_ownerGuid, ATGuid a_creatorGuid, TimeSpan? a_timeout)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            bool readOnly = false;
            enumFeatures fwdType = default;
            enumFeatureForwardFlags fwdFlags = default;
            try
            {
                var telephony = TelephonyRemote;
                bool bImpersonateSet = Services.AutoImpersonateForSafeAccess(a_ownerGuid, a_creatorGuid);
                try
                {
                    // Impersonation is off for this check because this method has already
                    // impersonated above.
                    if (!MayActivateCallForwarding(a_ownerGuid, a_creatorGuid, false))
                    {
                        if (Log.Module.IsDebugEnabled)
                        {
                            Log.Module.LOG_DEBUG(ATLogEventType.Debug, "CALBEREL.Atlas.UserPresence.Telephony.GetForwardingCaps", TraceArguments("MayActivateCallForwarding=false", a_ownerGuid, a_creatorGuid, null));
                        }
                        return null;
                    }

                    // With a timeout the caps are read asynchronously, and the method returns null
                    // when they are not ready in time; a faulted task throws from Wait and ends in
                    // the catch as null.
                    if (a_timeout is not null)
                    {
                        var task = telephony.GetLineFeatureForwardCapsAsync(a_ownerGuid);
                        if (!task.Wait(a_timeout.Value))
                        {
                            if (Log.Module.IsDebugEnabled)
                            {
                                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.GetForwardingCaps", TraceArguments($"Timeout getting caps after {(int)a_timeout.Value.TotalMilliseconds} ms", a_ownerGuid, a_creatorGuid, null));
                            }
                            return null;
                        }
                        (fwdType, fwdFlags, readOnly) = task.Result;
                    }
                    else
                    {
                        telephony.GetLineFeatureForwardCaps(a_ownerGuid, null, ref fwdType, ref fwdFlags, ref readOnly);
                    }
                }
                finally
                {
                    if (bImpersonateSet)
                        ATAuthenticationServices.PopAuthenticationToken();
                }

                var supported = new List<AUPCallForwardingAction>();
                // Read-only caps add no action, leaving only Off. Example: forward caps with
                // internal and external flags plus ringback give Forward, ForwardInternal,
                // ForwardExternal, Busy, On and Off before filtering.
                if (!readOnly)
                {
                    if ((fwdType & enumFeatures.CALLFORWARD) != 0)
                    {
                        supported.Add(AUPCallForwardingAction.Forward);
                        if ((fwdFlags & enumFeatureForwardFlags.FORWARD_INTERNAL) != 0)
                            supported.Add(AUPCallForwardingAction.ForwardInternal);
                        if ((fwdFlags & enumFeatureForwardFlags.FORWARD_EXTERNAL) != 0)
                            supported.Add(AUPCallForwardingAction.ForwardExternal);
                        if ((fwdFlags & enumFeatureForwardFlags.FORWARD_IMMEDIATE) != 0)
                            supported.Add(AUPCallForwardingAction.ForwardImmediate);
                        if ((fwdFlags & enumFeatureForwardFlags.FORWARD_DELAYED) != 0)
                            supported.Add(AUPCallForwardingAction.ForwardDelayed);
                    }
                    if ((fwdType & enumFeatures.CALLRINGBACK) != 0)
                    {
                        supported.Add(AUPCallForwardingAction.Busy);
                    }

                    if (supported.Count > 0)
                    {
                        supported.Add(AUPCallForwardingAction.On);
                    }
                }

                supported.Add(AUPCallForwardingAction.Off);

                var allowedFwdTypes = AUPCallForwarding.ForwardingTypesEx;
                // Actions not in ForwardingTypesEx are dropped before they are turned into
                // strings, so the result can be smaller than what the line reports.
                supported.RemoveAll(x => !allowedFwdTypes.Contains(x));

                StringCollection caps = new StringCollection();
                caps.AddRange(supported.Select(x => AUPCallForwarding.ConvertForwardingType(x)).ToArray());

                if (Log.Module.IsDebugEnabled)
                {
                    Log.Module.LOG_DEBUG(ATLogEventType.Function, "CALBEREL.Atlas.UserPresence.Telephony.GetForwardingCaps", TraceArguments($"ForwardingData: features={fwdType}, flags={fwdFlags}, readonly={readOnly}: {string.Join(", ", caps.Cast<string>())}", a_ownerGuid, a_creatorGuid, null));
                }

                return caps;
            }
            catch (System.Exception ex)
            {
                if (Log.Module.IsDebugEnabled)
                {
                    Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.GetForwardingCaps", TraceArguments("error", a_ownerGuid, a_creatorGuid, ex));
                }
            }
            return null;
        }


        // AgentState

        private class ImplAgentState : IAUPDataServices
        {
            public String Identifier
            {
                // Must match the key GetDataServices uses and the identifier the queue lookups use
                // for agent-state entries.
                get { return "AgentState"; }
            }

            public AUPAppointmentData Snapshot(ATGuid a_ownerGuid)
            {
                return SnapshotAgentState(a_ownerGuid, true);
            }
            public bool InitData(ATGuid a_ownerGuid, AUPAppointmentData a_data)
            {
                // Agent-state data needs no preparation step, so init succeeds without any call.
                return true;
            }
            public bool Activate(ATGuid a_ownerGuid, AUPAppointmentData a_data)
            {
                return ActivateAgentState(a_ownerGuid, (AUPAgentState)a_data, true);
            }
            public StringCollection GetCaps(ATGuid a_ownerGuid, ATGuid a_creatorGuid, TimeSpan? a_timeout = default)
            {
                return GetAgentCaps(a_ownerGuid, a_creatorGuid, a_timeout);
            }
            public bool MayActivate(ATGuid a_ownerGuid, ATGuid a_creatorGuid)
            {
                return MayActivateAgentState(a_ownerGuid, a_creatorGuid, true);
            }

        }

        /// <summary>
        /// The queued path works like call forwarding. The direct path treats no_change as done,
        /// logoff as a logoff and any other value as a login. The call center is tried when the
        /// provider recorded before this call is Any or CallCenter. The CTI agent line is tried
        /// when that provider is Any or CTI and the call center did not know the agent. Exceptions
        /// outside the inner catches give false.
        /// </summary>
        private static bool ActivateAgentState(ATGuid a_ownerGuid, AUPAgentState a_data, bool a_bQueue)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                if (a_bQueue)
                {
                    lock (m_listData.SyncRoot)
                    {
                        var lastDI = FindLastDataInfo(m_listData, a_ownerGuid, "AgentState");
                        if (lastDI == null || !lastDI.Update(a_data))
                        {
                            lastDI = new DataInfo(a_ownerGuid, a_data);
                            m_listData.Add(lastDI);
                        }

                        IsBatchActive(lastDI.OwnerGuid, b => { if (b) BatchDataAdd(lastDI); });
                    }
                    StartWorker();
                    return true;
                }

                // Any value other than no_change and logoff counts as a login.
                bool login = true;
                switch (a_data.AgentState)
                {
                    case "no_change":
                        return true;
                    case "logoff":
                        login = false;
                        break;
                }

                // orgAgentProvider keeps the value from before this call. The record is then reset
                // to Any for a login or removed for a logoff, so a provider is recorded again
                // below only when a side confirms a login.
                if (!m_userActiveAgentProvider.TryGetValue(a_ownerGuid, out AgentProvider orgAgentProvider))
                {
                    orgAgentProvider = AgentProvider.Any;
                }
                if (login)
                {
                    SetActiveAgentProvider(a_ownerGuid, AgentProvider.Any);
                }
                else
                {
                    SetActiveAgentProvider(a_ownerGuid, null);
                }

                if (orgAgentProvider == AgentProvider.Any || orgAgentProvider == AgentProvider.CallCenter)
                {
                    try
                    {
                        var agentState = CallCenter.GetAgentState(a_ownerGuid);
                        // NotAvailable means the call center does not know this agent, and control
                        // falls through to the CTI step. Any other state is handled here, and the
                        // method returns true even when the state change threw. A login moves
                        // Maintenance to Available and records CallCenter, and a logoff moves any
                        // other state to Maintenance.
                        if (agentState != ATCallCenterAgentSimpleState.NotAvailable)
                        {
                            try
                            {
                                if (login)
                                {
                                    if (agentState == ATCallCenterAgentSimpleState.Maintenance)
                                    {
                                        CallCenter.SetAgentState(a_ownerGuid, ATCallCenterAgentSimpleState.Available);
                                        Log.Module.TRACE(() => TraceArguments("done", a_ownerGuid, a_data, null), ATLogEventType.Trace, ATLogLevel.Max);
                                    }
                                    else
                                    {
                                        Log.Module.TRACE(() => TraceArguments("canceled", a_ownerGuid, a_data, null), ATLogEventType.Trace, ATLogLevel.Max);
                                    }
                                    SetActiveAgentProvider(a_ownerGuid, AgentProvider.CallCenter);
                                }
                                else
                                {
                                    if (agentState != ATCallCenterAgentSimpleState.Maintenance)
                                    {
                                        CallCenter.SetAgentState(a_ownerGuid, ATCallCenterAgentSimpleState.Maintenance);
                                        Log.Module.TRACE(() => TraceArguments("done", a_ownerGuid, a_data, null), ATLogEventType.Trace, ATLogLevel.Max);
                                    }
                                    else
                                    {
                                        Log.Module.TRACE(() => TraceArguments("canceled", a_ownerGuid, a_data, null), ATLogEventType.Trace, ATLogLevel.Max);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Module.ERROR(() => TraceArguments("error", a_ownerGuid, a_data, ex));
                            }
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure reaching the call center is logged, and the CTI step still
                        // runs when the recorded provider allows it.
                        Log.Module.ERROR(ex);
                    }
                }

                if (orgAgentProvider == AgentProvider.Any || orgAgentProvider == AgentProvider.CTI)
                {
                    var telephony = TelephonyRemote;
                    bool bImpersonateSet = Services.AutoImpersonateForFreeAccess(a_ownerGuid);
                    try
                    {
                        enumAgentStates? agentStates = null;
                        bool bEnv = false;
                        try
                        {
                            // The CTI agent state is masked with 255 before the comparisons below.
                            agentStates = telephony.GetAgentState(a_ownerGuid, "FindFirstAgentLine", a_data.AgentID, ref bEnv) & ((enumAgentStates)255);
                        }
                        catch (ATTCallException ex)
                        {
                            // An owner without a line address ends the call as done, returning
                            // true with no retry; with an address the exception goes to the outer
                            // catch and the result is false.
                            string addr = string.Empty;
                            if (telephony != null)
                                addr = telephony.GetLineAddress(a_ownerGuid, null);
                            if (string.IsNullOrEmpty(addr))
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("canceled", a_ownerGuid, a_data, ex));
                                return true;
                            }
                            throw;
                        }

                        // A login is sent only from unknown or logged off, and CTI is recorded as
                        // provider either way; a logoff is sent unless the agent is already logged
                        // off.
                        if (login)
                        {
                            if (agentStates == enumAgentStates.AGENT_STATE_UNKNOWN ||
                                agentStates == enumAgentStates.AGENT_STATE_LOGGED_OFF)
                            {
                                telephony.AgentLogin(a_ownerGuid, "FindFirstAgentLine", a_data.AgentID, a_data.AgentPIN);
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("done", a_ownerGuid, a_data, null));
                            }
                            else
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("canceled", a_ownerGuid, a_data, null));
                            }
                            SetActiveAgentProvider(a_ownerGuid, AgentProvider.CTI);
                        }
                        else
                        {
                            if (agentStates != enumAgentStates.AGENT_STATE_LOGGED_OFF)
                            {
                                telephony.AgentLogoff(a_ownerGuid, "FindFirstAgentLine", a_data.AgentID);
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("done", a_ownerGuid, a_data, null));
                            }
                            else
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("canceled", a_ownerGuid, a_data, null));
                            }
                        }
                    }
                    finally
                    {
                        if (bImpersonateSet)
                            ATAuthenticationServices.PopAuthenticationToken();
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.ActivateAgentState", TraceArguments("error", a_ownerGuid, a_data, ex));
            }
            return false;
        }

        /// <summary>
        /// Returns login or logoff for the owner. It gives a clone of the newest unexpired queued
        /// entry when the queue is enabled. Otherwise it asks the call center, then the CTI line
        /// when the call center gave no answer and the recorded provider allows it. It also updates
        /// the provider record from what it finds. An owner without a line address raises
        /// AUPException; other errors give null.
        /// </summary>
        private static AUPAgentState SnapshotAgentState(ATGuid a_ownerGuid, bool a_bEnableQueue)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                lock (m_listData.SyncRoot)
                {
                    if (a_bEnableQueue)
                    {
                        DataInfo lastDI = FindLastDataInfo(m_listData, a_ownerGuid, "AgentState");
                        if (lastDI != null && !lastDI.IsTimeout)
                            return (AUPAgentState)lastDI.Data.Clone();
                    }
                }

                // Stays Any unless a back end actually reports the agent, which lets the steps
                // below tell "no side answered" apart from a logged-off answer.
                var answeringProvider = AgentProvider.Any;

                if (!m_userActiveAgentProvider.TryGetValue(a_ownerGuid, out var orgAgentProvider))
                {
                    orgAgentProvider = AgentProvider.Any;
                }

                bool bEnv = false;
                enumAgentStates currentAgentState = 0;
                string currentAgentID = null;
                string currentAgentPIN = null;

                if (orgAgentProvider == AgentProvider.Any || orgAgentProvider == AgentProvider.CallCenter)
                {
                    try
                    {
                        // The call center answers whenever it knows the agent: Maintenance counts
                        // as logged off, and every other state counts as logged on.
                        var callCenterAgentState = CallCenter.GetAgentState(a_ownerGuid);
                        if (callCenterAgentState != ATCallCenterAgentSimpleState.NotAvailable)
                        {
                            if (callCenterAgentState == ATCallCenterAgentSimpleState.Maintenance)
                            {
                                currentAgentState = enumAgentStates.AGENT_STATE_LOGGED_OFF;
                            }
                            else
                            {
                                currentAgentState = enumAgentStates.AGENT_STATE_LOGGED_ON;
                            }
                            answeringProvider = AgentProvider.CallCenter;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                }

                // The CTI line is asked only when the call center gave no answer and the recorded
                // provider does not rule CTI out.
                if (answeringProvider == AgentProvider.Any && (orgAgentProvider == AgentProvider.Any || orgAgentProvider == AgentProvider.CTI))
                {
                    var telephony = TelephonyRemote;
                    bool bImpersonateSet = Services.AutoImpersonateForFreeAccess(a_ownerGuid);
                    try
                    {
                        try
                        {
                            // The caps call works as a probe: unknown caps mean no agent line, so
                            // the state is not read and answeringProvider stays Any.
                            currentAgentState = telephony.GetAgentCaps(a_ownerGuid, "FindFirstAgentLine", ref bEnv);
                            if (currentAgentState != enumAgentStates.AGENT_STATE_UNKNOWN)
                            {
                                currentAgentState = telephony.GetAgentStateEx(a_ownerGuid, "FindFirstAgentLine", "", ref bEnv, ref currentAgentID, ref currentAgentPIN) & ((enumAgentStates)255);
                                answeringProvider = AgentProvider.CTI;
                            }
                        }
                        catch (ATTCallException ex)
                        {
                            string addr = string.Empty;
                            if (telephony != null)
                                addr = telephony.GetLineAddress(a_ownerGuid, null);
                            if (string.IsNullOrEmpty(addr))
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.SnapshotAgentState", TraceArguments("canceled", a_ownerGuid, null, ex));
                                throw new AUPException();
                            }
                            throw;
                        }
                    }
                    finally
                    {
                        if (bImpersonateSet)
                            ATAuthenticationServices.PopAuthenticationToken();
                    }
                }

                // When a side answered and the record is Any or names that same side, a logged-off
                // or unknown reading clears the record. When no side answered, a record naming one
                // side is reset to Any, so the next call tries both.
                if (answeringProvider != AgentProvider.Any)
                {
                    if (orgAgentProvider == AgentProvider.Any || orgAgentProvider == answeringProvider)
                    {
                        if (currentAgentState == enumAgentStates.AGENT_STATE_UNKNOWN || currentAgentState == enumAgentStates.AGENT_STATE_LOGGED_OFF)
                        {
                            SetActiveAgentProvider(a_ownerGuid, null);
                        }
                    }
                }
                else if (orgAgentProvider != AgentProvider.Any)
                {
                    SetActiveAgentProvider(a_ownerGuid, AgentProvider.Any);
                }

                string comment = null;
                // After the step above, any remaining record holds Any. Its presence alone, left
                // by an earlier login through this class, makes an unanswered snapshot report
                // login, with the comment saying it is simulated.
                if (answeringProvider == AgentProvider.Any && currentAgentState == enumAgentStates.AGENT_STATE_UNKNOWN)
                {
                    // last known state if possible
                    if (m_userActiveAgentProvider.TryGetValue(a_ownerGuid, out orgAgentProvider))
                    {
                        currentAgentState = enumAgentStates.AGENT_STATE_LOGGED_ON;
                        comment = $"Simulated login-snapshot from provider={orgAgentProvider}";
                    }
                }

                AUPAgentState agentStateCur = new AUPAgentState();
                agentStateCur.Enabled = true;
                if (currentAgentState == enumAgentStates.AGENT_STATE_UNKNOWN || currentAgentState == enumAgentStates.AGENT_STATE_LOGGED_OFF)
                {
                    agentStateCur.AgentState = "logoff";
                }
                else
                {
                    // Agent ID and PIN come only from the CTI read, so call-center and simulated
                    // logins report them as null.
                    agentStateCur.AgentState = "login";
                    agentStateCur.AgentID = currentAgentID;
                    agentStateCur.AgentPIN = currentAgentPIN;
                }

                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.SnapshotAgentState", TraceArguments(comment, a_ownerGuid, agentStateCur, null));
                return agentStateCur;
            }
            catch (System.Exception ex)
            {
                if (ex is AUPException)
                    throw;
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.SnapshotAgentState", TraceArguments("error", a_ownerGuid, null, ex));
            }
            return null;
        }

        /// <summary>
        /// Only the owner acting as itself may change agent state: the result is true only when
        /// Services.GetCurrentUserGuid, given the owner guid, returns that same guid. Errors give
        /// false.
        /// </summary>
        private static bool MayActivateAgentState(ATGuid a_ownerGuid, ATGuid a_creatorGuid, bool a_bImpersonate)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                ATGuid ownerGuid = Services.GetCurrentUserGuid(a_ownerGuid);
                return ownerGuid == a_ownerGuid;
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.MayActivateAgentState", TraceArguments("error", a_ownerGuid, a_creatorGuid, ex));
            }
            return false;
        }

        /// <summary>
        /// Builds the agent caps list: providerInfo:callCenter when the call center knows the
        /// agent, then login and logoff when the state can be changed, then no_change in every
        /// non-null result. When the call center answers, the permission check and the CTI caps
        /// read are skipped. Null means not permitted, timed out or failed.
        /// </summary>
        private static StringCollection GetAgentCaps(ATGuid a_ownerGuid, ATGuid a_creatorGuid, TimeSpan? a_timeout)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));

            try
            {
                bool readOnly = false;
                enumAgentStates states = 0;
                StringCollection caps = new StringCollection();
                bool bCallCenter = false;

                try
                {
                    // A known call-center agent is given a logged-off state with readOnly false,
                    // which lets the check below offer login and logoff.
                    var agentState = CallCenter.GetAgentState(a_ownerGuid);
                    if (agentState != ATCallCenterAgentSimpleState.NotAvailable)
                    {
                        states = enumAgentStates.AGENT_STATE_LOGGED_OFF;
                        caps.Add("providerInfo:callCenter");
                        bCallCenter = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex);
                }

                // The CTI caps are read only when the call center did not answer, and only after
                // the permission check under owner and creator impersonation.
                if (!bCallCenter)
                {
                    var telephony = TelephonyRemote;
                    bool bImpersonateSet = Services.AutoImpersonateForSafeAccess(a_ownerGuid, a_creatorGuid);
                    try
                    {
                        if (!MayActivateAgentState(a_ownerGuid, a_creatorGuid, false))
                        {
                            if (Log.Module.IsDebugEnabled)
                            {
                                Log.Module.LOG_DEBUG(ATLogEventType.Debug, "CALBEREL.Atlas.UserPresence.Telephony.GetAgentCaps", TraceArguments("MayActivateAgentState=false", a_ownerGuid, a_creatorGuid, null));
                            }
                            return null;
                        }

                        if (a_timeout is not null)
                        {
                            var task = telephony.GetAgentCapsAsync(a_ownerGuid, "FindFirstAgentLine");
                            if (!task.Wait(a_timeout.Value))
                            {
                                if (Log.Module.IsDebugEnabled)
                                {
                                    Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.GetAgentCaps", TraceArguments($"Timeout getting caps after {(int)a_timeout.Value.TotalMilliseconds} ms", a_ownerGuid, a_creatorGuid, null));
                                }
                                return null;
                            }
                            (states, readOnly) = task.Result;
                        }
                        else
                        {
                            states = telephony.GetAgentCaps(a_ownerGuid, "FindFirstAgentLine", ref readOnly) & ((enumAgentStates)255);
                        }
                    }
                    finally
                    {
                        if (bImpersonateSet)
                            ATAuthenticationServices.PopAuthenticationToken();
                    }
                }

                // Read-only or unknown caps offer neither login nor logoff.
                if (!readOnly && states != enumAgentStates.AGENT_STATE_UNKNOWN)
                {
                    caps.Add("login");
                    caps.Add("logoff");
                }

                if (Log.Module.IsDebugEnabled)
                {
                    Log.Module.LOG_DEBUG(ATLogEventType.Function, "CALBEREL.Atlas.UserPresence.Telephony.GetAgentCaps", TraceArguments($"AgentData: states={states}, readonly={readOnly}: {string.Join(", ", caps.Cast<string>())}", a_ownerGuid, a_creatorGuid, null));
                }

                // Added after the debug log, so no_change is in every non-null result but missing
                // from that log line.
                caps.Add("no_change");

                return caps;
            }
            catch (System.Exception ex)
            {
                if (Log.Module.IsDebugEnabled)
                {
                    Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.GetAgentCaps", TraceArguments("error", a_ownerGuid, a_creatorGuid, ex));
                }
            }
            return null;
        }

        // IntUserPresenceModule methods
        public static IAUPDataServices GetDataServices(string a_identifier)
        {
            // Hands out the shared static implementation for a known identifier; any other value,
            // null included, gives null.
            switch (a_identifier)
            {
                case "CallForwarding":
                    return m_implCallForwarding;
                case "AgentState":
                    return m_implAgentState;
            }
            return null;
        }

        /// <summary>
        /// Strips active call-forwarding or agent-state data that the creator may not set for the
        /// owner, checking both under one impersonation, and returns true. Only an exception gives
        /// false. The owner and the two system users bypass the filter and keep all data.
        /// </summary>
        public static bool FilterAppointmentData(ATGuid a_ownerGuid, ATGuid a_creatorGuid, IntAppointment a_appointment)
        {
            if (a_ownerGuid.IsEmptyGuid)
                throw new ArgumentOutOfRangeException(nameof(a_ownerGuid));
            if (a_ownerGuid == a_creatorGuid)
                return true;
            if (a_creatorGuid == ATServices.UserXSSystemGuid || a_creatorGuid == ATServices.UserXSExternalSystemAccessGuid)
                return true;

            try
            {
                bool bImpersonateSet = Services.AutoImpersonateForSafeAccess(a_ownerGuid, a_creatorGuid);
                try
                {
                    IAUPAppointmentData data = a_appointment.GetData("CallForwarding");
                    if (data != null && data.Active)
                    {
                        if (!MayActivateCallForwarding(a_ownerGuid, a_creatorGuid, false))
                            a_appointment.RemoveData("CallForwarding");
                    }

                    data = a_appointment.GetData("AgentState");
                    if (data != null && data.Active)
                    {
                        if (!MayActivateAgentState(a_ownerGuid, a_creatorGuid, false))
                            a_appointment.RemoveData("AgentState");
                    }

                    return true;
                }
                finally
                {
                    if (bImpersonateSet)
                    {
                        ATAuthenticationServices.PopAuthenticationToken();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Module.LOG_DEBUG(ATLogEventType.Error, "CALBEREL.Atlas.UserPresence.Telephony.FilterAppointmentData", TraceArguments("error", a_ownerGuid, a_creatorGuid, ex));
            }
            return false;
        }

        /// <summary>
        /// Opens a batch or nests one more level: the owner's counter starts at 1 or goes up by
        /// one.
        /// </summary>
        public static void StartBatch(ATGuid a_ownerGuid)
        {
            if (!m_enableBatchActivate)
                return;
            m_refDataBatch.AddOrUpdate(
                a_ownerGuid,
                key => 1,
                (key, n) => n + 1
            );
        }

        public static bool FinishBatch(ATGuid a_ownerGuid)
        {
            if (!m_enableBatchActivate)
                return true;

            bool bFinished = false;
            // Closes one nesting level. Only the call that takes the counter from 1 to 0 runs
            // DoFinishBatch and returns true. Example: Start, Start, Finish returns false with the
            // counter at 1, and the next Finish returns true. A call at 0 or for an unknown owner
            // leaves 0 and returns false. The tuple sets bFinished as a side effect and yields n -
            // 1.
            m_refDataBatch.AddOrUpdate(
                a_ownerGuid,
                key => 0,
                (key, n) => n > 0 ? (bFinished = n == 1, n - 1).Item2 : n
            );
            if (bFinished)
                DoFinishBatch(a_ownerGuid);
            return bFinished;
        }

        public static bool IsBatchActive(ATGuid a_ownerGuid, Action<bool> a_action = null)
        {
            // Reads the counter through AddOrUpdate so the callback runs inside the dictionary
            // update. An unknown owner is stored with 0, reports false and does not invoke the
            // callback.
            return m_refDataBatch.AddOrUpdate(
                a_ownerGuid,
                0,
                (k, n) => { a_action?.Invoke(n > 0); return n; }
            ) > 0;
        }

        // internal DataInfo class
        private interface IDataInfoContainer
        {
            /// <summary>
            /// The lock every caller in this class takes around reads and writes of the queue.
            /// </summary>
            object SyncRoot { get; }
            int Count { get; }
            void Add(DataInfo a_info);
            void AddRange(ICollection a_infos);
            void Remove(DataInfo a_info);
            List<DataInfo> Snapshot();
            /// <summary>
            /// Returns the newest entry for the owner and identifier, or null.
            /// </summary>
            DataInfo FindLastDataInfo(ATGuid a_ownerGuid, string a_identifier);
        }

        /// <summary>
        /// Keeps all entries in one list in the order they were added. SyncRoot, Count and AddRange
        /// come from ArrayList itself.
        /// </summary>
        private class DataInfoContainerArrayList : ArrayList, IDataInfoContainer
        {
            public void Add(DataInfo a_info)
            {
                base.Add(a_info);
            }
            public void Remove(DataInfo a_info)
            {
                base.Remove(a_info);
            }
            public List<DataInfo> Snapshot()
            {
                return this.Cast<DataInfo>().ToList();
            }

            public DataInfo FindLastDataInfo(ATGuid a_ownerGuid, String a_identifier)
            {
                // Scans from the end, so the most recently added matching entry wins.
                for (int n = Count - 1; n >= 0; n--)
                {
                    DataInfo di = (DataInfo)this[n];
                    if (di.OwnerGuid == a_ownerGuid && di.Identifier == a_identifier)
                    {
                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.FindLastDataInfo", TraceArguments("last data found", a_ownerGuid, di, null));
                        return di;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Groups entries per owner in a dictionary of thread-safe lists and keeps a running total
        /// in m_count. Snapshot visits the groups in order of their last change, least recent
        /// first.
        /// </summary>
        private class DataInfoContainerOptimized : IDataInfoContainer
        {
            private int m_count;

            public DataInfo FindLastDataInfo(ATGuid a_guid, string a_identifier)
            {
                if (m_data.TryGetValue(a_guid, out var info))
                {
                    // Only the owner's own list is searched; the last match is the newest entry
                    // for that identifier.
                    var di = info.List.LastOrDefault(x => x.Identifier == a_identifier);
                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.Telephony.FindLastDataInfo", TraceArguments("last data found", a_guid, di, null));
                    return di;
                }

                return null;
            }

            public int Count => m_count;
            /// <summary>
            /// Removals are serialized by m_lockRemove, so two removals cannot both retire the same
            /// owner group.
            /// </summary>
            public void Remove(DataInfo a_info)
            {
                if (a_info == null)
                    return;
                lock (m_lockRemove)
                {
                    if (m_data.TryGetValue(a_info.OwnerGuid, out var info))
                    {
                        lock (info.SyncRoot)
                        {
                            if (info.List.Remove(a_info))
                            {
                                info.LastUpdated = ATTCltRoot.TickCount;
                                Interlocked.Decrement(ref m_count);
                            }
                        }

                        // An empty group is taken out of the dictionary. If an Add put entries
                        // into it meanwhile, they are subtracted from the count and inserted at
                        // the front of the owner's fresh group, ahead of anything added to that
                        // group since, so nothing is lost.
                        if (info.List.Count == 0 && m_data.TryRemove(a_info.OwnerGuid, out info) && info.List.Count > 0)
                        {
                            for (int n = info.List.Count; n-- > 0;)
                            {
                                Interlocked.Decrement(ref m_count);
                            }
                            AddRange(info.List, true);
                        }
                    }
                }
            }

            public void Add(DataInfo a_info)
            {
                if (a_info == null)
                    return;
                // GetOrAdd creates the owner's group on first use; the count and LastUpdated
                // change only when TryAdd reports success.
                var info = m_data.GetOrAdd(a_info.OwnerGuid, key => new DataInfoList());
                lock (info.SyncRoot)
                {
                    if (info.List.TryAdd(a_info))
                    {
                        info.LastUpdated = ATTCltRoot.TickCount;
                        Interlocked.Increment(ref m_count);
                    }
                }
            }

            public void AddRange(ICollection a_infos)
            {
                AddRange(a_infos, false);
            }

            /// <summary>
            /// Groups the incoming entries by owner and inserts each group at the front (a_prepend)
            /// or the end of that owner's list, adding to m_count the number the list reports as
            /// inserted.
            /// </summary>
            private void AddRange(ICollection a_infos, bool a_prepend)
            {
                if (a_infos == null || a_infos.Count == 0)
                    return;
                foreach (var g in a_infos.Cast<DataInfo>().GroupBy(x => x.OwnerGuid))
                {
                    var info = m_data.GetOrAdd(g.Key, key => new DataInfoList());
                    lock (info.SyncRoot)
                    {
                        if (a_prepend)
                        {
                            var count = info.List.TryInsertRangeEx(0, g, null, false);
                            if (count > 0)
                            {
                                info.LastUpdated = ATTCltRoot.TickCount;
                                for (; count-- > 0;)
                                {
                                    Interlocked.Increment(ref m_count);
                                }
                            }
                        }
                        else
                        {
                            var count = info.List.TryAddRangeEx(g, null);
                            if (count > 0)
                            {
                                info.LastUpdated = ATTCltRoot.TickCount;
                                for (; count-- > 0;)
                                {
                                    Interlocked.Increment(ref m_count);
                                }
                            }
                        }
                    }
                }
            }

            public List<DataInfo> Snapshot()
            {
                return Snapshot(true);
            }

            private List<DataInfo> Snapshot(bool a_ordered)
            {
                var list = new List<DataInfo>();

                // Copies the group list first, then visits it by LastUpdated so the owner changed
                // least recently comes first; entries inside a group keep their order.
                var gs = m_data.Values.ToList();
                if (a_ordered)
                {
                    foreach (var g in gs.OrderBy(x => x.LastUpdated))
                    {
                        list.AddRange(g.List);
                    }
                }
                else
                {
                    foreach (var g in gs)
                    {
                        list.AddRange(g.List);
                    }
                }

                return list;
            }

            private readonly ConcurrentDictionary<ATGuid, DataInfoList> m_data = new ConcurrentDictionary<ATGuid, DataInfoList>();
            /// <summary>
            /// The lock this class's callers take; the container also locks each owner list on its
            /// own for every add and remove.
            /// </summary>
            public object SyncRoot { get; } = new object();
            private readonly object m_lockRemove = new object();

            private class DataInfoList
            {
                /// <summary>
                /// Tick of the last add or remove in this group, used as the Snapshot order key.
                /// </summary>
                public long LastUpdated { get; set; }

                public readonly ATThreadSafeList<DataInfo> List = new ATThreadSafeList<DataInfo>();
                public object SyncRoot => ((ICollection)List).SyncRoot;
            }
        }

        /// <summary>
        /// Chosen once, at type initialization, from the TelephonyOptimized setting; both kinds are
        /// used only through IDataInfoContainer.
        /// </summary>
        private static readonly IDataInfoContainer m_listData = IntUserPresenceServices.Instance.TelephonyOptimized ? new DataInfoContainerOptimized() : new DataInfoContainerArrayList();

        /// <summary>
        /// One queued change for one owner. m_ticksActivated holds the state: 0 waits for
        /// m_ticksActivate, -1 is timed out for good, and any other value is the tick of the last
        /// activation. m_lock counts the worker's holds, and m_retry counts failed attempts since
        /// the data last changed.
        /// </summary>
        private class DataInfo
        {
            private AUPAppointmentData m_data;
            private long m_ticksActivate;
            private ATGuid m_ownerGuid;
            private long m_ticksActivated;
            private int m_retry;
            private int m_lock;

            public DataInfo(ATGuid a_ownerGuid, AUPAppointmentData a_data)
            {
                // New entries wait m_ticksDelayActivate ticks before their first activation.
                m_ticksActivate = ATTCltRoot.TickCount + m_ticksDelayActivate;
                m_ownerGuid = a_ownerGuid;
                m_data = a_data;
            }

            public string Identifier
            {
                get { return m_data.Identifier; }
            }

            /// <summary>
            /// Dispatches on the data identifier to the direct, unqueued path; an unknown
            /// identifier counts as a success.
            /// </summary>
            public bool Activate()
            {
                switch (m_data.Identifier)
                {
                    case "CallForwarding":
                        return ActivateCallForwarding(m_ownerGuid, (AUPCallForwarding)m_data, false);
                    case "AgentState":
                        return ActivateAgentState(m_ownerGuid, (AUPAgentState)m_data, false);
                }
                return true;
            }

            public long TicksActivated
            {
                get { return m_ticksActivated; }
            }

            public long TicksActivate
            {
                get { return m_ticksActivate; }
            }

            /// <summary>
            /// Nested holds are counted, and UnLock never takes the count below zero.
            /// </summary>
            public void Lock()
            {
                lock (this)
                {
                    ++m_lock;
                }
            }
            public void UnLock()
            {
                lock (this)
                {
                    if (m_lock > 0) --m_lock;
                }
            }
            public bool IsLocked
            {
                get { lock (this) { return m_lock > 0; } }
            }

            /// <summary>
            /// The public form checks the lock, so an entry the worker is running refuses new data.
            /// </summary>
            public bool Update(AUPAppointmentData a_data)
            {
                return Update(a_data, true);
            }
            /// <summary>
            /// True forces the -1 timeout at once. False reschedules as a retry with null data,
            /// which fails once m_retryActivate retries have been used.
            /// </summary>
            public bool UpdateAfterActionError(bool a_forceTimeout)
            {
                lock (this)
                {
                    if (a_forceTimeout)
                    {
                        m_ticksActivated = -1;
                        return false;
                    }

                    return Update(null, false);
                }
            }

            /// <summary>
            /// Returns false when checked and locked, when already timed out, or when a null-data
            /// retry is out of retries. Otherwise it returns true, rescheduling when the entry had
            /// been activated, on a retry, or for a different data object.
            /// </summary>
            private bool Update(AUPAppointmentData a_data, bool a_checkLock)
            {
                lock (this)
                {
                    if (a_checkLock && m_lock > 0)
                        return false;
                    if (m_ticksActivated == -1)
                        return false;
                    if (a_data == null && m_retry >= m_retryActivate)
                    {
                        m_ticksActivated = -1;
                        return false;
                    }

                    // Passing the same data object to an entry that is still waiting changes
                    // nothing, so its place in the schedule is kept.
                    if (m_ticksActivated != 0 || a_data == null || !ReferenceEquals(a_data, m_data))
                    {
                        m_ticksActivate = ATTCltRoot.TickCount + m_ticksDelayActivate;
                        // Example: delay 2000, gap 5000, last activation at 10000 and now 11000
                        // give 13000, raised to 15000.
                        if (m_ticksActivate < m_ticksActivated + m_ticksMinDiffBetweenActivate)
                            m_ticksActivate = m_ticksActivated + m_ticksMinDiffBetweenActivate;
                        // A retry keeps the old data and counts up; new data resets the retry
                        // count.
                        if (a_data == null)
                        {
                            m_retry++;
                        }
                        else
                        {
                            m_retry = 0;
                            m_data = a_data;
                        }
                        // Back to 0 puts the entry into the waiting state that GetNextAction
                        // checks.
                        m_ticksActivated = 0;
                    }
                }
                return true;
            }
            /// <summary>
            /// Called only from DoFinishBatch, under the list lock.
            /// </summary>
            public long AutoDelay(long a_tickLastActivated)
            {
                lock (this)
                {
                    // Moves this entry so it starts at least the minimum gap after the previous
                    // one in the batch, and returns the tick the next entry must follow. Example:
                    // previous 5000, gap 3000, own tick 6000 gives 8000. An own tick of 9000 is
                    // kept and returned. Entries already running are never moved.
                    if (m_ticksActivated != 0 || m_ticksActivate > a_tickLastActivated + m_ticksMinDiffBetweenActivate)
                        return m_ticksActivated != 0 ? a_tickLastActivated : m_ticksActivate;
                    m_ticksActivate = a_tickLastActivated + m_ticksMinDiffBetweenActivate;
                    return m_ticksActivate;
                }
            }
            /// <summary>
            /// Activate is returned once per scheduling because the activation tick is recorded at
            /// once. Example: activation tick 5000 and now 6000 mark the entry activated at 6000,
            /// and Timeout follows once now passes 6000 plus m_ticksTimeoutData. Both tests use
            /// strict less-than, so an entry is due only after its tick.
            /// </summary>
            public Action GetNextAction(long a_ticksNow)
            {
                lock (this)
                {
                    if (m_ticksActivated == 0)
                    {
                        if (m_ticksActivate < a_ticksNow)
                        {
                            m_ticksActivated = a_ticksNow;
                            return Action.Activate;
                        }
                    }
                    else
                    {
                        if (m_ticksActivated < a_ticksNow - m_ticksTimeoutData)
                        {
                            m_ticksActivated = -1;
                            return Action.Timeout;
                        }
                    }
                }
                return Action.None;
            }
            public bool IsTimeout
            {
                // True after a forced timeout, a used-up retry budget or a Timeout from
                // GetNextAction; snapshots then ignore the entry.
                get { lock (this) { return m_ticksActivated == -1; } }
            }

            public AUPAppointmentData Data
            {
                get { return m_data; }
            }

            public ATGuid OwnerGuid
            {
                get { return m_ownerGuid; }
            }

            public override string ToString()
            {
                // Used when an entry is passed as data to TraceArguments, as in FindLastDataInfo's
                // log line.
                return $"OwnerGuid: {m_ownerGuid}\r\n{m_data}\r\nTicksActivate/TicksActivated: {m_ticksActivate}/{m_ticksActivated}";
            }

            /// <summary>
            /// Like TraceArguments, but for one entry, and it adds the retry count.
            /// </summary>
            internal ATFormatString Trace(string a_text, System.Exception a_ex)
            {
                if (a_text == null)
                {
                    if (a_ex == null)
                        return new ATFormatString("OwnerGuid: {0}\r\nretry={1}\r\n{2}", m_ownerGuid, m_retry, m_data);
                    return new ATFormatString("OwnerGuid: {0}\r\nretry={1}\r\n{2}\r\n{3}", m_ownerGuid, m_retry, m_data, a_ex.ToString());
                }

                if (a_ex == null)
                    return new ATFormatString("{0}\r\nOwnerGuid: {1}\r\nretry={2}\r\n{3}", a_text, m_ownerGuid, m_retry, m_data);
                return new ATFormatString("{0}\r\nOwnerGuid: {1}\r\nretry={2}\r\n{3}\r\n{4}", a_text, m_ownerGuid, m_retry, m_data, a_ex.ToString());
            }

            public enum Action
            {
                None,
                Activate,
                Timeout
            };
        }

        /// <summary>
        /// Orders the entries of one batch. For the same owner and different identifiers, an
        /// agent-state logoff goes before the other entry and a login after it. Everything else
        /// keeps the order of the list given to the constructor. Example: [AgentState login,
        /// CallForwarding] sorts to [CallForwarding, AgentState login]. Exceptions make the pair
        /// compare equal.
        /// </summary>
        private class SortDataInfo : IComparer<DataInfo>
        {
            private readonly List<DataInfo> m_list;

            public SortDataInfo(System.Collections.Generic.IEnumerable<DataInfo> a_list)
            {
                m_list = new List<DataInfo>(a_list);
            }

            public int Compare(DataInfo x, DataInfo y)
            {
                int iCompared = 0;
                try
                {
                    if (x == y)
                        return 0;
                    // Only pairs of one owner with different identifiers are reordered;
                    // agent-state actions other than login and logoff leave iCompared at 0.
                    if (x.OwnerGuid == y.OwnerGuid &&
                         x.Identifier != y.Identifier)
                    {
                        if (x.Identifier == "AgentState")
                        {
                            AUPAgentStateAction action = ((AUPAgentState)x.Data).AgentStateAction;
                            switch (action)
                            {
                                case AUPAgentStateAction.Login:
                                    iCompared = 1;
                                    break;
                                case AUPAgentStateAction.Logoff:
                                    iCompared = -1;
                                    break;
                            }
                        }
                        else if (y.Identifier == "AgentState")
                        {
                            AUPAgentStateAction action = ((AUPAgentState)y.Data).AgentStateAction;
                            switch (action)
                            {
                                case AUPAgentStateAction.Login:
                                    iCompared = -1;
                                    break;
                                case AUPAgentStateAction.Logoff:
                                    iCompared = 1;
                                    break;
                            }
                        }
                    }

                    // The fallback compares positions in the constructor's copy. An entry missing
                    // from that copy gets index -1 and sorts first.
                    if (iCompared == 0)
                        iCompared = (m_list.IndexOf(x)).CompareTo(m_list.IndexOf(y));

                }
                catch
                {
                }
                return iCompared;
            }
        }
    }
}
