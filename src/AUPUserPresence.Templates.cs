/*
 * Applies presence templates to one user and keeps the in-memory appointments, default patterns
 * and directory object in step with them. HandleChangedTemplate first decides under m_csTemplate
 * whether a template change concerns this user and updates m_guidCurrentTemplate. When it does,
 * the template is loaded through GetCurrentTemplate if needed, and its sections are copied into
 * m_directoryObject under m_directoryObjectLock; the whole pass is retried when a directory write
 * conflicts. DeactivateUserPresence and SetDefaultAdminPattern are called from that pass and write
 * to the database as well as to memory. The appointment lookups at the end scan m_appointments
 * under its SyncRoot lock.
 */
using System;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>
	/// Implements <see cref="T:CALBEREL.Atlas.UserPresence.IAUPUserPresence"/>
	/// </summary>
    /// <remarks>
    /// <mark type="implements">CALBEREL.Atlas.UserPresence.IAUPUserPresence</mark>
    /// </remarks>
	public partial class AUPUserPresence : IAUPUserPresence
	{
        private static readonly TimeSpan m_capsTimeout = TimeSpan.FromMilliseconds(1500f);

		/// <summary>
		/// This method deactivates user presence
		/// </summary>
		/// <remarks>
		/// Any <see cref="T:System.Exception"/> is sinked into the log module
		/// </remarks>
		internal void DeactivateUserPresence()
		{
			// Exceptions are logged and not rethrown, so a caller such as HandleChangedTemplate
			// cannot tell whether the reset completed.
			try
			{
				// The clear, the two deletes and the new appointment all happen under one lock on
				// m_appointments.SyncRoot, so other code locking the same root never sees the list
				// empty or half rebuilt. The deletes run before AddAppointmentToDB, so the fresh
				// appointment is written after the old rows are gone.
				lock (m_appointments.SyncRoot)
				{
					// Clear all old data
					m_appointments.Clear();
					UserPresence.DBServices.DeleteAllAppointmentsFromDB(m_userGuid);
					UserPresence.DBServices.DeleteDataStateFromDB(m_userGuid);

					// Create new app for user presence
					AUPAppointmentStatus appStatus = IntUserPresenceServices.Instance.FindStatus(AUPStatusFlags.IsStdSignedOff);
					// The replacement is a single signed-off appointment. Its status and pattern
					// name come from the IsStdSignedOff status in the default language, the system
					// user guid is recorded as creator, and this user is set as owner.
					IntAppointment app = new IntAppointment();
					app.StatusGuid = appStatus.StatusGuid;
					app.SetPatternName(appStatus.GetName(IntUserPresenceServices.Instance.DefaultLanguage));
					app.CreationUser = ATServices.UserXSSystemGuid;
					app.SetOwnerGuid(m_userGuid);
					// The appointment is keyed by its own AppointmentGuid in memory and then
					// stored with AddAppointmentToDB, still inside the lock.
					m_appointments.Add(app.AppointmentGuid, app);

					UserPresence.DBServices.AddAppointmentToDB(app);
				}

				// StartUpdateCycle runs only after the lock is released and only when every step
				// above succeeded; an exception skips it.
				StartUpdateCycle();

			}
			catch (Exception ex)
			{
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeactivateUserPresence", ResX.Ids_UserNameText(m_userName) + "\r\n" + ex.ToString());
			}
		}

        /// <summary>
        /// This method
        /// </summary>
        /// <param name="a_guidTemplate"></param>
        /// <param name="a_template"></param>
        /// <param name="a_forceChange"></param>
        /// <returns></returns>
        internal bool HandleChangedTemplate(ATGuid a_guidTemplate, AUPUserPresenceTemplateSerial a_template, bool a_forceChange)
        {
            // Overload for a user who is not being deleted: a_isUserDeleted is passed as false, so
            // the first pass may write the directory object and calendar registration may start.
            return HandleChangedTemplate(a_guidTemplate, a_template, a_forceChange, false);
        }

		/// <summary>
		/// This method
		/// </summary>
        /// <param name="a_guidTemplate"></param>
        /// <param name="a_template"></param>
		/// <param name="a_forceChange"></param>
		/// <param name="a_isUserDeleted"></param>
		/// <returns></returns>
        internal bool HandleChangedTemplate(ATGuid a_guidTemplate, AUPUserPresenceTemplateSerial a_template, bool a_forceChange, bool a_isUserDeleted)
		{
			// ret becomes true when the policy, the status set, the admin patterns or the local
			// sync fields changed, or when a directory write was attempted. An early false means
			// the change did not concern this user's template.
			bool ret = false;

            try
            {
                // m_csTemplate guards m_guidCurrentTemplate, the cached guid of the template this
                // user is on; GetCurrentTemplate and GetCurrentTemplateGuid take the same lock.
                lock (m_csTemplate)
                {
                    // Example with cached guid A: a notification for A re-reads the stored guid
                    // and applies it. A notification for B applies and caches B only when the
                    // stored guid is now B. A notification for B while the stored guid is C leaves
                    // A cached and returns false.
                    bool applyTemplate = false;

                    // No current template
                    if (m_guidCurrentTemplate.IsEmptyGuid)
                    {
                        applyTemplate = true;
                        // With nothing cached, the stored guid is read and the template is applied
                        // whatever a_guidTemplate names.
                        m_guidCurrentTemplate = AUPUserPresenceTemplate.GetCurrentTemplateGuid(m_userGuid);
                    }
                    // Interesting template not given
                    else if (a_guidTemplate.IsEmptyGuid)
                    {
                        ATGuid guidTemplate = AUPUserPresenceTemplate.GetCurrentTemplateGuid(m_userGuid);
                        // An empty a_guidTemplate applies the template only when the stored guid
                        // differs from the cached one; the cache is updated either way.
                        applyTemplate = guidTemplate != m_guidCurrentTemplate;
                        m_guidCurrentTemplate = guidTemplate;
                    }
                    // Changed
                    else if (m_guidCurrentTemplate == a_guidTemplate)
                    {
                        applyTemplate = true;
                        m_guidCurrentTemplate = AUPUserPresenceTemplate.GetCurrentTemplateGuid(m_userGuid);
                    }
                    // Deleted
                    else if (m_guidCurrentTemplate != a_guidTemplate && a_guidTemplate == AUPUserPresenceTemplate.GetCurrentTemplateGuid(m_userGuid))
                    {
                        applyTemplate = true;
                        m_guidCurrentTemplate = a_guidTemplate;
                    }

                    // We don't even care about this change
                    if (applyTemplate == false)
                    {
                        // Returning here leaves the directory object, the patterns and the policy
                        // untouched; leaving the lock block releases m_csTemplate.
                        return false;
                    }

                    // We are outdated .... 
                    if (!(a_template == null) && a_template.Guid != m_guidCurrentTemplate)
                    {
                        // A passed template whose Guid is not the one now cached is dropped, so
                        // the pass below loads the current template instead of applying a stale
                        // one.
                        a_template = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the selection step is only logged; execution continues and the
                // template is still applied.
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", ResX.Ids_UserNameText(m_userName) + "\r\n" + ex.ToString());
            }

            // If the lookup above threw, a_template may still be the caller's instance; a null one
            // is replaced by the current or fallback template.
            if (a_template == null)
            {
                a_template = GetCurrentTemplate(true);
            }

			AUPUserConfig currentConfig;
			AUPUserConfigData changedFlags;

			// Each pass of the loop below re-applies the whole template; a directory conflict
			// consumes one retry, and when the count reaches zero the conflict is rethrown to the
			// caller.
			int retries = ModifyDbRetryMaxCount;

			// Each pass ends in either break or continue, and only a directory conflict takes the
			// continue path.
			while (true)
			{
				try
				{
					// m_directoryObjectLock is taken anew on each pass and released while the loop
					// sleeps after a conflict.
					lock (m_directoryObjectLock)
					{
		                // Get template
                        a_template.GetUserConfig(out currentConfig, out changedFlags);

						// initially leave directory object as it is to preserve
						// 'current' settings (away, agent...), re-read it on retries
						if (retries == ModifyDbRetryMaxCount)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Resetting directory object changed flag for user {0}", m_userName));
							// Clearing the dirty flag on the first pass means only the fields
							// written below mark the object dirty, and that decides whether Modify
							// is called at the end.
							m_directoryObject.ResetDirtyFlag();
						}
						else
                        {
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Reading directory object for user {0}", m_userName));
							// After a conflict the object is read again from the directory, and
							// every section below is applied on top of the freshly read values.
							m_directoryObject.Read(m_userGuid);
                        }

                        // Get policy
                        AUPPolicy policy = a_template.Policy | AUPConfigManager.GetPolicy(m_userGuid);
                        // The effective policy is the bitwise union of the template's policy and
                        // the policy AUPConfigManager holds for this user, so a flag set in either
                        // one is set. ret is raised only when the result differs from the current
                        // Policy.
                        if (Policy != policy)
                        {
                            Policy = policy;
                            ret = true;
                        }

                        // Reset direcotry
                        if ((policy & AUPPolicy.ResetSelf) > 0)
                        {
                            // DeactivateUserPresence clears and rebuilds the appointments, and
                            // this can happen on every retry pass.
                            DeactivateUserPresence();
                        }

                        // AppointmentStatusGuids is reassigned only when the set really changed,
                        // so an unchanged template leaves it as it is.
                        ATGuidCollection oldAppointmentStatusGuids = this.AppointmentStatusGuids;
                        ATGuidCollection newAppointmentStatusGuids = a_template.AppointmentStatusList.GetGuids(true);
                        // The status set counts as changed when the count differs or a new guid is
                        // missing from the old set. Order does not matter.
                        if (oldAppointmentStatusGuids.Count != newAppointmentStatusGuids.Count)
                        {
                            this.AppointmentStatusGuids = newAppointmentStatusGuids;
                            ret = true;
                        }
                        else
                        {
                            // Example: old {X, Y} against new {Y, X} stays unchanged; old {X, Y}
                            // against new {X, Z} is replaced because Z is missing from the old
                            // set.
                            foreach (ATGuid guid in newAppointmentStatusGuids)
                            {
                                if (!oldAppointmentStatusGuids.Contains(guid))
                                {
                                    this.AppointmentStatusGuids = newAppointmentStatusGuids;
                                    ret = true;
                                    break;
                                }
                            }
                        }

                        // MergeAdminPatterns receives a Clone of the template's admin patterns
                        // together with its reset flags, and its result is ORed into ret.
                        AUPAppointmentPatternCollection patterns = a_template.AdminPatterns.Clone();

                        ret |= MergeAdminPatterns(patterns, a_template.ResetFlags);

						// Each section below is copied from the template when forced, when the
						// section is read-only and the template resets admin config, or when the
						// template marks it changed.
						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.AgentData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.AgentData) > 0)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting Agent settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.Agent: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.Agent: {4}\r\nCurrent AgentEnabled: {5}\r\nNew AgentEnabled: {6}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.AgentData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.AgentData), m_directoryObject.AgentEnabled, currentConfig.AgentEnabled));
							// Only the enabled flag is copied for the agent section; no default
							// pattern is touched for it.
							m_directoryObject.AgentEnabled = currentConfig.AgentEnabled;
						}

						// The away section copies the auto-enable flag, the minutes and the flags,
						// then makes the template's away pattern the default.
						// SetDefaultAdminPattern stores that default on the pause status patterns.
						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.AwayData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.AwayData) > 0)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting Away settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.Away: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.Away: {4}\r\nCurrent AwayAutoEnabled: {5}\r\nCurrent AwayAutoMinutes: {6}\r\nNew AwayAutoEnabled: {7}\r\nNew AwayAutoMinutes: {8}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.AwayData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.AwayData), m_directoryObject.AwayAutoEnabled, m_directoryObject.AwayAutoMinutes, currentConfig.AwayAutoEnabled, currentConfig.AwayAutoMinutes));
							m_directoryObject.AwayAutoEnabled = currentConfig.AwayAutoEnabled;
							m_directoryObject.AwayAutoMinutes = currentConfig.AwayAutoMinutes;
							m_directoryObject.AwayFlags = currentConfig.AwayFlags;

							SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdAwayStatusGuid, currentConfig.AwayDefaultPattern);
                        }

                        // A default away pattern is set even when the section was not copied, so
                        // the user always has one if the template provides it.
                        ATGuid awayAdminPattern = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdAwayStatusGuid);
                        if (awayAdminPattern.IsEmptyGuid)
                        {
                            SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdAwayStatusGuid, currentConfig.AwayDefaultPattern);
                        }

						// Signed-on and signed-off follow the same shape as away: the auto-enable
						// flag is copied when the section applies, then the template's default
						// pattern is used if the status still has none.
						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.SignedOnData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.SignedOnData) > 0)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting SignedOn settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.SignedOn: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.SignedOn: {4}\r\nCurrent SignedOnAutoEnabled: {5}\r\nNew SignedOnAutoEnabled: {6}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.SignedOnData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.SignedOnData), m_directoryObject.SignedOnAutoEnabled, currentConfig.SignedOnAutoEnabled));
							m_directoryObject.SignedOnAutoEnabled = currentConfig.SignedOnAutoEnabled;

							SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdSignedOnStatusGuid, currentConfig.SignedOnDefaultPattern);
                        }

                        ATGuid signOnAdminPattern = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOnStatusGuid);
                        if (signOnAdminPattern.IsEmptyGuid)
                        {
                            SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdSignedOnStatusGuid, currentConfig.SignedOnDefaultPattern);
                        }

						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.SignedOffData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.SignedOffData) > 0)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting SignedOff settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.SignedOff: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.SignedOff: {4}\r\nCurrent SignedOffAutoEnabled: {5}\r\nNew SignedOffAutoEnabled: {6}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.SignedOffData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.SignedOffData), m_directoryObject.SignedOffAutoEnabled, currentConfig.SignedOffAutoEnabled));
							m_directoryObject.SignedOffAutoEnabled = currentConfig.SignedOffAutoEnabled;

							SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdSignedOffStatusGuid, currentConfig.SignedOffDefaultPattern);
						}

                        ATGuid signOffAdminPattern = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOffStatusGuid);
                        if (signOffAdminPattern.IsEmptyGuid)
                        {
                            SetDefaultAdminPattern(IntUserPresenceServices.Instance.StdSignedOffStatusGuid, currentConfig.SignedOffDefaultPattern);
                        }


						// The groupware section copies auto-enable, sync days and flags, and
						// stores the default pattern only after resolving it.
						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.GroupWareData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.GroupWareData) > 0)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting GroupWare settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.GroupWare: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.GroupWare: {4}\r\nCurrent GroupWareAutoEnabled: {5}\r\nCurrent GroupWareSyncDays: {6}\r\nCurrent GroupWareAutoEnabled: {7}\r\nNew GroupWareAutoEnabled: {8}\r\nNew GroupWareSyncDays: {9}\r\nNew GroupWareAutoEnabled: {10}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.GroupWareData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.GroupWareData), m_directoryObject.GroupWareAutoEnabled, m_directoryObject.GroupWareSyncDays, m_directoryObject.GroupWareDefaultPattern.ToString(), currentConfig.GroupWareAutoEnabled, currentConfig.GroupWareSyncDays, currentConfig.GroupWareDefaultPattern.ToString()));

							m_directoryObject.GroupWareAutoEnabled = currentConfig.GroupWareAutoEnabled;
							m_directoryObject.GroupWareSyncDays = currentConfig.GroupWareSyncDays;
							// AlwaysCombineLocation is always added to whatever flags the template
							// supplies.
							m_directoryObject.GroupWareFlags = currentConfig.GroupWareFlags | AUPGroupWareFlags.AlwaysCombineLocation;
							// The value stored is whatever FindAdminPatternGuid returns for the
							// template's pattern guid, not that guid taken over directly.
							m_directoryObject.GroupWareDefaultPattern = FindAdminPatternGuid(currentConfig.GroupWareDefaultPattern);
						}

						// A default pattern that is no longer among the user's patterns is
						// replaced with the template's pattern.
						if (!m_patterns.Contains(m_directoryObject.GroupWareDefaultPattern))
						{
							m_directoryObject.GroupWareDefaultPattern = FindAdminPatternGuid(currentConfig.GroupWareDefaultPattern);
						}

                        #region CalendarSync 
                        // Server-side calendar sync is compared value by value and ignores both
                        // the read-only mask and a_forceChange. The directory flag is written
                        // before the background task is started.
                        if (m_directoryObject.GroupWareSyncCalendarMethodeByServer != currentConfig.GroupWareSyncMethodeByServer)
                        {
                            m_directoryObject.GroupWareSyncCalendarMethodeByServer = currentConfig.GroupWareSyncMethodeByServer;

                            try
                            {
                                if (currentConfig.GroupWareSyncMethodeByServer == true)
                                {
                                    if (a_isUserDeleted == false)
                                    {
                                        // Calendar registration runs on a background task, so its
                                        // failures are not caught by the surrounding try. A
                                        // deleted user is never registered but can still be
                                        // unregistered.
                                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                                        {
                                            // The lambda reads this.UserGuid when the task runs,
                                            // which may be after this method has returned and
                                            // released its locks.
                                            UserPresenceCalendarSynchronizer.Instance.RegisterUser(this.UserGuid);
                                           
                                        });
                                    }
                                }

                                else
                                {
                                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                                    {
                                        UserPresenceCalendarSynchronizer.Instance.UnregisterUser(this.UserGuid);

                                    });

                                }

                            }
                            catch { }
                        }
                        #endregion /// CalendarSync

						// These fields are compared value by value rather than through the
						// read-only mask. A change also sets ret even if nothing is written.
						if (a_forceChange || (m_directoryObject.GroupWareLocalSyncType != currentConfig.GroupWareLocalSyncType)
							|| (m_directoryObject.GroupWareOutlook365AppId != currentConfig.GroupWareOutlook365AppId)
							|| (m_directoryObject.GroupWareOutlook365AppName != currentConfig.GroupWareOutlook365AppName)
                            || (m_directoryObject.GroupWareOutlook365ClientSecret != currentConfig.GroupWareOutlook365ClientSecret)
               							|| (m_directoryObject.GroupWareOutlook365Tenant != currentConfig.GroupWareOutlook365Tenant)
							|| (m_directoryObject.GroupWareOutlook365RedirectUrl != currentConfig.GroupWareOutlook365RedirectUrl)
							)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting GroupWareLocalSyncType settings for {0}\r\nForceChange: {1}\r\nCurrent SyncType: {2}\r\nCurrent AppId: {3}\r\nCurrent AppName: {4}\r\nCurrent Tenant: {5}\r\nCurrent Url: {6}\r\nNew SyncType: {7}\r\nNew AppId: {8}\r\nNew AppName: {9}\r\nNew Tenant: {10}\r\nNew Url: {11}", m_userName, a_forceChange, m_directoryObject.GroupWareLocalSyncType, m_directoryObject.GroupWareOutlook365AppId, m_directoryObject.GroupWareOutlook365AppName, m_directoryObject.GroupWareOutlook365Tenant, m_directoryObject.GroupWareOutlook365RedirectUrl,
								currentConfig.GroupWareLocalSyncType, currentConfig.GroupWareOutlook365AppId, currentConfig.GroupWareOutlook365AppName, currentConfig.GroupWareOutlook365Tenant, currentConfig.GroupWareOutlook365RedirectUrl));
							// All six fields are copied together when any one of them differs, so
							// they stay consistent as a group.
							m_directoryObject.GroupWareLocalSyncType = currentConfig.GroupWareLocalSyncType;
							m_directoryObject.GroupWareOutlook365AppId = currentConfig.GroupWareOutlook365AppId;
							m_directoryObject.GroupWareOutlook365AppName = currentConfig.GroupWareOutlook365AppName;
                            m_directoryObject.GroupWareOutlook365ClientSecret = currentConfig.GroupWareOutlook365ClientSecret;
                            m_directoryObject.GroupWareOutlook365Tenant = currentConfig.GroupWareOutlook365Tenant;
							m_directoryObject.GroupWareOutlook365RedirectUrl = currentConfig.GroupWareOutlook365RedirectUrl;
							ret = true;
						}

						// The sync type follows the read-only mask rule like the sections above,
						// while the two presence sync switches below are compared value by value.
						if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.SkypeForBusinessData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.SkypeForBusinessData) > 0)
						{
        					Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting SkypeForBusinessSyncType settings for {0}\r\nForceChange: {1}\r\nConfigTemplateData.SkypeForBusiness: {2}\r\nResetAdminConfig: {3}\r\nReadonlyMask.SkypeForBusiness: {4}\r\nCurrent SkypeForBusinessSyncType: {5}\r\nNew SkypeForBusinessSyncType: {6}", m_userName, a_forceChange, (changedFlags & AUPUserConfigData.SkypeForBusinessData), (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig), (currentConfig.ReadonlyMask & AUPUserConfigData.SkypeForBusinessData), m_directoryObject.SkypeForBusinessSyncType, currentConfig.SkypeForBusinessSyncType));
							m_directoryObject.SkypeForBusinessSyncType = currentConfig.SkypeForBusinessSyncType;
						}

						if (a_forceChange || (m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer != currentConfig.SkypeForBusinessPresenceSyncMethodByServer))
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting SkypeForBusinessPresenceSyncMethodByServer settings for {0}\r\nForceChange: {1}\r\nCurrent SkypeForBusinessPresenceSyncMethodByServer: {2}\r\nNew SkypeForBusinessPresenceSyncMethodByServer: {3}", m_userName, a_forceChange, m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer, currentConfig.SkypeForBusinessPresenceSyncMethodByServer));
							m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer = currentConfig.SkypeForBusinessPresenceSyncMethodByServer;
						}

						if (a_forceChange || (m_directoryObject.SkypeForBusinessPresenceSyncOneWay != currentConfig.SkypeForBusinessPresenceSyncOneWay))
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Setting SkypeForBusinessPresenceSyncOneWay settings for {0}\r\nForceChange: {1}\r\nCurrent SkypeForBusinessPresenceSyncOneWay: {2}\r\nNew SkypeForBusinessPresenceSyncOneWay: {3}", m_userName, a_forceChange, m_directoryObject.SkypeForBusinessPresenceSyncOneWay, currentConfig.SkypeForBusinessPresenceSyncOneWay));
							m_directoryObject.SkypeForBusinessPresenceSyncOneWay = currentConfig.SkypeForBusinessPresenceSyncOneWay;
						}

                        if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.MsTeamsData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.AdminConfig) > 0) || (changedFlags & AUPUserConfigData.MsTeamsData) > 0)
                        {
                            // Both account settings are copied together, and no log entry is
                            // written for this section.
                            m_directoryObject.MsTeamsSyncType = currentConfig.MsTeamsSyncType;
                            m_directoryObject.MsTeamsRememberAccount = currentConfig.MsTeamsRememberAccount;
                        }


                        // Microphone usage resets on MicrousageConfig instead of AdminConfig.
                        if (a_forceChange || ((currentConfig.ReadonlyMask & AUPUserConfigData.MicrophoneUsageSyncData) > 0 && (a_template.ResetFlags & AUPTemplateResetFlags.MicrousageConfig) > 0) || (changedFlags & AUPUserConfigData.MicrophoneUsageSyncData) > 0)
                        {
                            // The enabled flag and the whitelist are copied together.
                            m_directoryObject.MicrophoneUsageSyncEnabled = currentConfig.MicrophoneUsageSyncEnabled;
                            m_directoryObject.MicrophoneUsageSyncWhitelist = currentConfig.MicrophoneUsageSyncWhitelist;
                        }


						// After a conflict the write is always attempted, even if nothing looks
						// dirty, because the object has just been re-read. For a deleted user the
						// first pass never writes.
						if ((m_directoryObject.IsDirty && a_isUserDeleted == false) || retries != ModifyDbRetryMaxCount)
						{
							Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Modifying directory object for user {0}", ResX.Ids_UserNameText(m_userName)));

							// ret is true whenever a write is attempted, even if Modify then
							// throws a conflict and the pass is retried.
							ret = true;
							// The argument is false only on the last remaining retry. With
							// ModifyDbRetryMaxCount of 3 the passes use true, true, false.
							m_directoryObject.Modify(retries == 1 ? false : true);
						}

						// Reached only when no exception occurred in this pass.
						Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", string.Format("Template for {0} successfully applied", ResX.Ids_UserNameText(m_userName)));
					}
				}
				catch (ATDirectoryModifiedException ex)
				{
					// Example with ModifyDbRetryMaxCount 3: the first conflict lowers retries from
					// 3 to 2, and the next pass re-reads and always writes. A second conflict
					// lowers it to 1, and a third lowers it to 0 and rethrows, so at most three
					// passes run.
					Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", ResX.Ids_UserNameText(m_userName) + "\r\n" + retries.ToString() + "\r\n" + ex.ToString());

					if (--retries == 0)
					{
						throw;
					}

					// A random wait of 0 to 99 ms spreads out competing writers so they do not
					// collide again right away.
					Thread.Sleep(new Random().Next(0, 100));
					// continue skips the break below and starts a new pass with the lowered count.
					continue;
				}
				catch (Exception ex)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.HandleChangedTemplate", ResX.Ids_UserNameText(m_userName) + "\r\n" + ex.ToString());
				}
				
				// Any other exception is logged and ends the loop, so a non-conflict failure
				// returns whatever ret has gathered so far.
				break;
			}

			return ret;
		}

		/// <summary>
		/// This method
		/// </summary>
		/// <param name="a_appointmentStatusGuid"></param>
		/// <param name="a_adminPatternGuid"></param>
		/// <returns></returns>
		private bool SetDefaultAdminPattern(ATGuid a_appointmentStatusGuid, ATGuid a_adminPatternGuid)
		{
			// Returns true when at least one pattern's Default flag changed and was written to the
			// database.
			bool ret = false;

			// m_patternsLock guards m_patterns and the Default flags of its patterns during this
			// update.
			lock (m_patternsLock)
			{
				// Away defaults are stored on the pause status patterns, so the away guid is
				// mapped to the pause guid.
				if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
				{
					a_appointmentStatusGuid = IntUserPresenceServices.Instance.StdPauseStatusGuid;
				}

                // Example for target admin pattern B: P1 with admin A and Default true becomes
                // false, P2 with admin B and Default false becomes true, and P3 with admin B,
                // already default, is left alone. Two database updates run and ret is true.
                foreach (IntAppointmentPattern pattern in m_patterns.Values)
				{
					// Only patterns whose Default flag actually changes are written, so exactly
					// the matching admin pattern ends up as default for that status.
					if (pattern.StatusGuid == a_appointmentStatusGuid && pattern.Default != (pattern.AdminPatternGuid == a_adminPatternGuid))
					{
						pattern.Default = (pattern.AdminPatternGuid == a_adminPatternGuid);
						// Each changed pattern is written immediately. A failing update throws out
						// of the loop, leaving earlier patterns written and later ones unchanged.
						UserPresence.DBServices.UpdatePatternInDB(pattern);
						ret = true;
					}
				}
			}
			
			return ret;
		}

        /// <summary>
        /// Never returns null: a missing or failing lookup falls back to
        /// AUPConfigManager.Instance.FallbackTemplate.
        /// </summary>
        internal AUPUserPresenceTemplateSerial GetCurrentTemplate(bool a_reference)
        {
            AUPUserPresenceTemplateSerial template = null;

            try
            {
                lock (m_csTemplate)
                {
                    // The cached guid is filled lazily here, so calling this before
                    // HandleChangedTemplate also initialises it.
                    if (m_guidCurrentTemplate.IsEmptyGuid)
                    {
                        m_guidCurrentTemplate = AUPUserPresenceTemplate.GetCurrentTemplateGuid(m_userGuid);
                    }

                    if (!m_guidCurrentTemplate.IsEmptyGuid)
                    {
                        // a_reference is passed unchanged to ACSys_GetTemplate.
                        template = AUPConfigManager.Instance.ACSys_GetTemplate(m_guidCurrentTemplate, a_reference);
                    }
                }
            }
            catch
            {
            }

            // Also reached when the cached guid is still empty after the stored lookup, since
            // ACSys_GetTemplate is then never called.
            if (template == null)
            {
                template = AUPConfigManager.Instance.FallbackTemplate;
            }

            return template;
        }


		#region JavaScript Zeug OBSOLETE

        /// <summary>
        /// Returns the cached guid without the lazy lookup that GetCurrentTemplate performs, so it
        /// stays empty until one of the methods above has filled it.
        /// </summary>
        internal ATGuid GetCurrentTemplateGuid
        {
            get
            {
                lock (m_csTemplate)
                {
                    return m_guidCurrentTemplate;
                }
            }
        }

		/// <summary>
		/// Passes the list straight to CalendarSyncDispatcher.UpdateAppointments; none of this
		/// user's own state is used.
		/// </summary>
		public void UpdateAppointments2(CalendarAppointmentListData a_appointmentListData)
		{
			CalendarSyncDispatcher.UpdateAppointments(a_appointmentListData);
		}

		#endregion JavaScript Zeug OBSOLETE


		/// <summary>
		/// Returns data from the first signed-on appointment found, or default(T) when there is
		/// none.
		/// </summary>
		internal T GetLoggedOnAppointmentData<T>(AUPAppointmentDataType a_type) where T : IAUPAppointmentData
		{
			// Only the first signed-on appointment in the collection's enumeration order is used.
			// Whatever GetData returns for it, cast to T, is returned without looking at later
			// ones, and a result of another type throws InvalidCastException.
			lock (m_appointments.SyncRoot)
			{
				ATGuid signedOnGuid = IntUserPresenceServices.Instance.StdSignedOnStatusGuid;
				
				foreach (IntAppointment a in m_appointments.Values)
				{
					if (a.StatusGuid == signedOnGuid)
					{
                        return (T)a.GetData(a_type);
					}
				}

				return default(T); 
			}
		}

        /// <summary>
        /// Returns null for a null predicate or when nothing matches. Appointments without data of
        /// that type are skipped.
        /// </summary>
        internal (IAUPAppointment appointment, T appointmentData)? FindAppointmentByAppointmentData<T>(AUPAppointmentDataType appointmentDataType, Predicate<T> predicate) where T : IAUPAppointmentData
        {
            if (predicate == null)
            {
                return null;
            }

            // The predicate runs while the lock on m_appointments.SyncRoot is held, so it must not
            // wait on work that needs that lock on another thread.
            lock (m_appointments.SyncRoot)
            {
                foreach (IAUPAppointment app in m_appointments.Values)
                {
                    // The cast comes before the null check, so data of a type other than T throws
                    // InvalidCastException instead of being skipped.
                    T appointmentData = (T)app.GetData(appointmentDataType);
                    if (appointmentData != null && predicate(appointmentData) == true)
                    {
                        // The first match in enumeration order wins.
                        return (app, appointmentData);
                    }
                }
            }
            return null;
        }

    }
}
