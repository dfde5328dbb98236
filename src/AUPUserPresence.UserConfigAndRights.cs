/*
 * Exposes one user's presence settings and access rights. It reads and writes the per-user values
 * held in m_directoryObject, maintains the user's permitted appointment status list and answers a
 * set of boolean right checks. UserConfig's getter builds an AUPUserConfig snapshot under
 * m_directoryObjectLock and widens the template's read-only mask when agent or away features are
 * switched off globally. Its setter compares each settings group with the stored values, copies
 * changed groups only where the mask allows, and writes back through Modify, retrying a bounded
 * number of times on ATDirectoryModifiedException. Every May... member and both UserConfig
 * accessors go through AccessCheck, which asks the directory object for a named right. In this
 * code, m_patternsLock is only taken while m_directoryObjectLock is already held.
 */
namespace CALBEREL.Atlas.UserPresence
{
    using CALBEREL.Atlas.ClientConfig;
    using CALBEREL.Atlas.Directory;
    using CALBEREL.Atlas.Resource;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Runtime.CompilerServices;
    using System.Threading;


    /// <summary>
    /// Instanz eines UserPresence-Objektes
    /// </summary>
    public partial class AUPUserPresence : IAUPUserPresence
    {
        /// <summary>
        /// Liefert oder setzt die User-spezifische Konfiguration
        /// </summary>
        public AUPUserConfig UserConfig
        {
            // Builds a new AUPUserConfig on every call from the stored directory values and the
            // current template's read-only mask.
            get
            {
                // Reading needs AppointmentPattern.RightRead. The check sits before the try, so a
                // denial is logged by AccessCheck at debug level and not again by the catch below.
                this.AccessCheck("AppointmentPattern.RightRead", true);
                AUPUserPresenceTemplateSerial currentTemplate;
                AUPUserConfigData originalMask;
                AUPUserConfig origData;
                try
                {
                    // Only the template's ReadonlyMask feeds the result; every value set below
                    // comes from m_directoryObject or from FindDefaultPatternGuid.
                    currentTemplate = this.GetCurrentTemplate(true);
                    currentTemplate.GetUserConfig(out origData, out originalMask);
                    AUPUserConfigData readonlyMask = origData.ReadonlyMask;
                    // All reads of m_directoryObject happen under m_directoryObjectLock, the same
                    // lock the setter holds while writing, so the snapshot never mixes values from
                    // before and after a concurrent set.
                    lock (m_directoryObjectLock)
                    {
                        // Globally disabled agent features mark the agent group read-only.
                        // Independently of that mask, the setter stores AgentEnabled as false in
                        // that case unless the captured version is Version1.
                        if (!IntUserPresenceServices.Instance.AgentFeaturesEnabled)
                            readonlyMask |= AUPUserConfigData.AgentData;

                        if (!IntUserPresenceServices.Instance.AwayFeaturesEnabled)
                            readonlyMask |= AUPUserConfigData.AwayData;

                        // The widened mask and the stored version are handed to the constructor,
                        // so they travel with the snapshot.
                        AUPUserConfig uconfig = new AUPUserConfig(this.m_directoryObject.Version, readonlyMask);
                        // The enabled flag reads as false whenever agent features are off
                        // globally, whatever is stored; AgentID and AgentPIN are still copied as
                        // stored.
                        if (IntUserPresenceServices.Instance.AgentFeaturesEnabled)
                            uconfig.AgentEnabled = this.m_directoryObject.AgentEnabled;
                        else
                            uconfig.AgentEnabled = false;
                        uconfig.AgentID = this.m_directoryObject.AgentID;
                        uconfig.AgentPIN = this.m_directoryObject.AgentPIN;
                        // Same rule for away: AwayAutoEnabled reads as false when away features
                        // are off, while minutes and flags pass through unchanged.
                        if (IntUserPresenceServices.Instance.AwayFeaturesEnabled)
                            uconfig.AwayAutoEnabled = this.m_directoryObject.AwayAutoEnabled;
                        else
                            uconfig.AwayAutoEnabled = false;
                        uconfig.AwayAutoMinutes = this.m_directoryObject.AwayAutoMinutes;
                        uconfig.AwayFlags = this.m_directoryObject.AwayFlags;
                        // The away, signed-on and signed-off defaults are not taken from
                        // m_directoryObject; they are looked up per standard status GUID through
                        // FindDefaultPatternGuid.
                        uconfig.AwayDefaultPattern = this.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdAwayStatusGuid);
                        uconfig.SignedOnAutoEnabled = this.m_directoryObject.SignedOnAutoEnabled;
                        uconfig.SignedOnDefaultPattern = this.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOnStatusGuid);
                        uconfig.SignedOffAutoEnabled = this.m_directoryObject.SignedOffAutoEnabled;
                        uconfig.SignedOffDefaultPattern = this.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOffStatusGuid);
                        uconfig.GroupWareAutoEnabled = this.m_directoryObject.GroupWareAutoEnabled;
                        uconfig.GroupWareSyncDays = this.m_directoryObject.GroupWareSyncDays;
                        uconfig.GroupWareSyncMethodeByServer = this.m_directoryObject.GroupWareSyncCalendarMethodeByServer;
                        uconfig.GroupWareLocalSyncType = this.m_directoryObject.GroupWareLocalSyncType;
                        uconfig.GroupWareOutlook365AppId = this.m_directoryObject.GroupWareOutlook365AppId;
                        uconfig.GroupWareOutlook365AppName = this.m_directoryObject.GroupWareOutlook365AppName;
                        uconfig.GroupWareOutlook365ClientSecret = this.m_directoryObject.GroupWareOutlook365ClientSecret;
                        uconfig.GroupWareOutlook365Tenant = this.m_directoryObject.GroupWareOutlook365Tenant;
                        uconfig.GroupWareOutlook365RedirectUrl = this.m_directoryObject.GroupWareOutlook365RedirectUrl;

                        // The LocalCalendarSyncToServer bit is cleared from the stored flags
                        // first. If no bit remains, AppointmentGeneratorDefaultFlags is
                        // substituted. Example: stored flags holding only
                        // LocalCalendarSyncToServer become the default flags at this point.
                        AUPGroupWareFlags remoteCalendarSyncFlags = this.m_directoryObject.GroupWareFlags & ~(AUPGroupWareFlags.AUPGroupWareLocalCalendarSyncToServer);
                        if (remoteCalendarSyncFlags == 0)
                        {
                            remoteCalendarSyncFlags = (AUPGroupWareFlags)AUPGroupWareConstants.AppointmentGeneratorDefaultFlags;
                        }
                        // The reported bit therefore follows GroupWareSyncCalendarMethodeByServer
                        // rather than whatever bit is stored; the setter clears it again before
                        // comparing and saving.
                        if ((this.m_directoryObject.GroupWareSyncCalendarMethodeByServer))
                        {
                            remoteCalendarSyncFlags |= AUPGroupWareFlags.AUPGroupWareLocalCalendarSyncToServer;
                        }


                        uconfig.GroupWareFlags = remoteCalendarSyncFlags;
                        // An empty stored groupware default falls back to the default pattern of
                        // the standard booked status. The setter also treats an empty stored
                        // pattern specially, allowing groupware changes regardless of the
                        // read-only mask.
                        if (this.m_directoryObject.GroupWareDefaultPattern.IsEmptyGuid)
                        {
                            uconfig.GroupWareDefaultPattern = this.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdBookedStatusGuid);
                        }
                        else
                        {
                            uconfig.GroupWareDefaultPattern = this.m_directoryObject.GroupWareDefaultPattern;
                        }
                        // The SkypeForBusiness, MsTeams and microphone values are copied as
                        // stored, with no feature switch or fallback applied.
                        uconfig.SkypeForBusinessSyncType = m_directoryObject.SkypeForBusinessSyncType;
                        uconfig.SkypeForBusinessPresenceSyncMethodByServer = m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer;
                        uconfig.SkypeForBusinessPresenceSyncOneWay = m_directoryObject.SkypeForBusinessPresenceSyncOneWay;
                        uconfig.MsTeamsSyncType = m_directoryObject.MsTeamsSyncType;
                        uconfig.MsTeamsRememberAccount= m_directoryObject.MsTeamsRememberAccount;
                        uconfig.MicrophoneUsageSyncEnabled = m_directoryObject.MicrophoneUsageSyncEnabled;
                        uconfig.MicrophoneUsageSyncWhitelist = m_directoryObject.MicrophoneUsageSyncWhitelist;
                        // Returning from inside the lock block releases the lock as control leaves
                        // it.
                        return uconfig;
                    }
                }
                catch (Exception exception)
                {
                    // Failures are logged with the user name and the full exception, then rethrown
                    // with a bare throw, which keeps the original stack trace.
                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_get", new ATFormatString("{0}\r\n{1}", new object[] {
                                ResX.Ids_UserNameText(m_userName),
                                exception.ToString()
                    }));
                    throw;
                }
            }
            // Applies value group by group: agent, away, signed-on, signed-off, groupware, local
            // sync with the GroupWareOutlook365 fields, SkypeForBusiness, MsTeams and microphone
            // usage. A group is only touched when at least one of its values differs from the
            // stored one. A differing group whose bit is set in the template's read-only mask
            // raises AUPAccessDeniedException.
            set
            {
                this.AccessCheck("AppointmentPattern.RightCreate", true);
                // The right and license checks run once, outside the retry loop and its try. If
                // they throw, nothing is retried and the general catch's reload does not run.
                HasValidLicense();

                // retries counts down from ModifyDbRetryMaxCount, and only
                // ATDirectoryModifiedException consumes an attempt. Example with a maximum of 3:
                // attempt one (retries 3) works on the cached object. Each conflict decrements the
                // counter, waits up to 99 ms and tries again with a fresh Read. A conflict on
                // attempt three brings it to 0 and is rethrown.
                int retries = ModifyDbRetryMaxCount;
                while (true)
                {
                    try
                    {
                        // The template is fetched again on every attempt, so a retry works with
                        // the read-only mask as it is then.
                        AUPUserPresenceTemplateSerial currentTemplate = this.GetCurrentTemplate(true);
                        AUPUserConfig userConfig;
                        AUPUserConfigData userConfigMask;
                        currentTemplate.GetUserConfig(out userConfig, out userConfigMask);
                        AUPUserConfigData readonlyMask = userConfig.ReadonlyMask;
                        lock (m_directoryObjectLock)
                        {
                            // Captured before the optional Read below. Version1 lets AgentEnabled
                            // and AwayAutoEnabled be stored as given even when those features are
                            // off globally.
                            AUPVersion version = this.m_directoryObject.Version;
                            // On the first attempt the cached object is kept and only its dirty
                            // flag is cleared, so IsDirty later reflects the changes made by this
                            // call. Later attempts reload the user's record, and the whole
                            // comparison runs again against what is now stored.
                            if (retries == ModifyDbRetryMaxCount)
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("Resetting directory object changed flag for user {0}", new object[] { this.m_userName }));
                                m_directoryObject.ResetDirtyFlag();
                            }
                            else
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("Reading directory object for user {0}", new object[] { this.m_userName }));
                                // Reloading by the user's GUID brings in whatever the competing
                                // writer stored.
                                this.m_directoryObject.Read(this.m_userGuid);
                            }
                            // Any difference in the agent enabled flag, ID or PIN counts as a
                            // change. The log masks the PIN on both sides with asterisks.
                            if (((this.m_directoryObject.AgentEnabled != value.AgentEnabled) || (this.m_directoryObject.AgentID != value.AgentID)) || (this.m_directoryObject.AgentPIN != value.AgentPIN))
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Agent settings for {0} were changed\r\nCurrent AgentEnabled: {1}\r\nCurrent AgentID: {2}\r\nCurrent AgentPIN: {3}\r\nNew AgentEnabled: {4}\r\nNew AgentID: {5}\r\nNew AgentPIN: {6}", new object[]
                                {
                                    this.m_userName, m_directoryObject.AgentEnabled, m_directoryObject.AgentID, "***", value.AgentEnabled, value.AgentID,
                                    "***"
                                }));
                               
                                // A clear AgentData bit means writable. A set bit turns any
                                // attempted change into AUPAccessDeniedException, which the
                                // general catch logs before reloading the directory object.
                                if ((readonlyMask & AUPUserConfigData.AgentData) == 0)
                                {
                                    // With agent features off and a version other than Version1,
                                    // the enabled flag is stored as false even if value asks for
                                    // true; ID and PIN are still taken from value.
                                    if (IntUserPresenceServices.Instance.AgentFeaturesEnabled || version == AUPVersion.Version1)
                                        m_directoryObject.AgentEnabled = value.AgentEnabled;
                                    else
                                        m_directoryObject.AgentEnabled = false;

                                    m_directoryObject.AgentID = value.AgentID;
                                    m_directoryObject.AgentPIN = value.AgentPIN;
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting Agent settings for {0} is not allowed", new object[] { this.m_userName }));
                                    // The exception is thrown inside the lock. The lock is
                                    // released as it propagates, and the general catch then
                                    // reloads the cached object.
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }

                            // The current away default is looked up rather than read from
                            // m_directoryObject, so a changed default pattern alone is enough to
                            // mark the away group as changed.
                            ATGuid awayDefPat = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdAwayStatusGuid);
                            if ((((this.m_directoryObject.AwayAutoEnabled != value.AwayAutoEnabled) || (this.m_directoryObject.AwayAutoMinutes != value.AwayAutoMinutes)) || (this.m_directoryObject.AwayFlags != value.AwayFlags)) || (awayDefPat != value.AwayDefaultPattern))
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Away settings for {0} were changed\r\nCurrent AwayAutoEnabled: {1}\r\nCurrent AwayAutoMinutes: {2}\r\nNew AwayAutoEnabled: {3}\r\nNew AwayAutoMinutes: {4}\r\nCurrent AwayDefaultPattern: {5}\r\nNew AwayDefaultPattern: {6}", new object[]
                                {
                                    this.m_userName, this.m_directoryObject.AwayAutoEnabled, this.m_directoryObject.AwayAutoMinutes, value.AwayAutoEnabled, value.AwayAutoMinutes, awayDefPat.ToString(), value.AwayDefaultPattern.ToString()
                                }));
                               
                                if ((readonlyMask & AUPUserConfigData.AwayData) == 0)
                                {
                                    if (IntUserPresenceServices.Instance.AwayFeaturesEnabled || version == AUPVersion.Version1)
                                        m_directoryObject.AwayAutoEnabled = value.AwayAutoEnabled;
                                    else
                                        m_directoryObject.AwayAutoEnabled = false;

                                    m_directoryObject.AwayAutoMinutes = value.AwayAutoMinutes;
                                    m_directoryObject.AwayFlags = value.AwayFlags;
                                    // An empty pattern GUID leaves the default pattern untouched.
                                    // A non-empty one must be in m_patterns, otherwise
                                    // ArgumentOutOfRangeException is thrown after the away fields
                                    // above were already assigned on the cached object.
                                    if (!value.AwayDefaultPattern.IsEmptyGuid)
                                    {
                                        // m_patternsLock is taken while m_directoryObjectLock is
                                        // held. Any code that takes both locks must use this same
                                        // order to avoid a deadlock.
                                        lock (m_patternsLock)
                                        {
                                            if (!m_patterns.Contains(value.AwayDefaultPattern))
                                            {
                                                throw new ArgumentOutOfRangeException();
                                            }
                                        }
                                        // The membership check has released m_patternsLock by the
                                        // time SetDefaultAppointmentPattern is called, while
                                        // m_directoryObjectLock is still held.
                                        SetDefaultAppointmentPattern(IntUserPresenceServices.Instance.StdAwayStatusGuid, value.AwayDefaultPattern);
                                    }
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting Away settings for {0} is not allowed", new object[] { this.m_userName }));
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }

                            // The signed-on group mirrors the away group without minutes or flags:
                            // enabled flag and default pattern, with the same empty-GUID and
                            // membership rules.
                            ATGuid sonDefPat = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOnStatusGuid);
                            if ((this.m_directoryObject.SignedOnAutoEnabled != value.SignedOnAutoEnabled) || (sonDefPat != value.SignedOnDefaultPattern))
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("SignedOn settings for {0} were changed\r\nCurrent SignedOnAutoEnabled: {1}\r\nNew SignedOnAutoEnabled: {2}\r\nCurrent SignedOnDefaultPattern: {3}\r\nNew SignedOnDefaultPattern: {4}", new object[]
                                {
                                    this.m_userName, this.m_directoryObject.SignedOnAutoEnabled, value.SignedOnAutoEnabled, sonDefPat.ToString(), value.SignedOnDefaultPattern.ToString()
                                }));
                               
                                // Unlike agent and away, no global feature switch applies here; a
                                // writable group stores SignedOnAutoEnabled exactly as given.
                                if ((readonlyMask & AUPUserConfigData.SignedOnData) == 0)
                                {
                                    m_directoryObject.SignedOnAutoEnabled = value.SignedOnAutoEnabled;
                                    if (!value.SignedOnDefaultPattern.IsEmptyGuid)
                                    {
                                        lock (m_patternsLock)
                                        {
                                            if (!m_patterns.Contains(value.SignedOnDefaultPattern))
                                            {
                                                throw new ArgumentOutOfRangeException();
                                            }
                                        }
                                        SetDefaultAppointmentPattern(IntUserPresenceServices.Instance.StdSignedOnStatusGuid, value.SignedOnDefaultPattern);
                                    }
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting SignedOn settings for {0} is not allowed", new object[] { this.m_userName }));
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }
                            // The signed-off group follows the same steps as signed-on, keyed on
                            // the standard signed-off status GUID.
                            ATGuid sofDefPat = FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOffStatusGuid);
                            if ((this.m_directoryObject.SignedOffAutoEnabled != value.SignedOffAutoEnabled) || (sofDefPat != value.SignedOffDefaultPattern))
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("SignedOff settings for {0} were changed\r\nCurrent SignedOffAutoEnabled: {1}\r\nNew SignedOffAutoEnabled: {2}\r\nCurrent SignedOffDefaultPattern: {3}\r\nNew SignedOffDefaultPattern: {4}", new object[]
                                {
                                    this.m_userName, this.m_directoryObject.SignedOffAutoEnabled, value.SignedOffAutoEnabled, sofDefPat.ToString(), value.SignedOffDefaultPattern.ToString()
                                }));
                               
                                // Same mask rule: with SignedOffData set, a differing value is
                                // refused with AUPAccessDeniedException.
                                if ((readonlyMask & AUPUserConfigData.SignedOffData) == 0)
                                {
                                    m_directoryObject.SignedOffAutoEnabled = value.SignedOffAutoEnabled;
                                    if (!value.SignedOffDefaultPattern.IsEmptyGuid)
                                    {
                                        lock (m_patternsLock)
                                        {
                                            if (!m_patterns.Contains(value.SignedOffDefaultPattern))
                                            {
                                                throw new ArgumentOutOfRangeException();
                                            }
                                        }
                                        SetDefaultAppointmentPattern(IntUserPresenceServices.Instance.StdSignedOffStatusGuid, value.SignedOffDefaultPattern);
                                    }
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting SignedOff settings for {0} is not allowed", new object[] { this.m_userName }));
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }
                            // Normalises value's flags before comparing. A TaskSync bit already
                            // stored is carried into value's flags, so a caller cannot clear it
                            // here. LocalCalendarSyncToServer is then removed, matching the
                            // getter, which re-adds it from GroupWareSyncCalendarMethodeByServer.
                            // Example: with stored TaskSync, incoming flags of 0 become TaskSync.
                            if ((this.m_directoryObject.GroupWareFlags & AUPGroupWareFlags.AUPGroupWareTaskSync) != 0) value.GroupWareFlags = value.GroupWareFlags | AUPGroupWareFlags.AUPGroupWareTaskSync;
                            value.GroupWareFlags = value.GroupWareFlags & ~(AUPGroupWareFlags.AUPGroupWareLocalCalendarSyncToServer);
                            // The groupware comparison covers the enabled flag, sync days, the
                            // normalised flags and the stored (not looked-up) default pattern; any
                            // difference enters the write path.
                            if (((this.m_directoryObject.GroupWareAutoEnabled != value.GroupWareAutoEnabled) || (this.m_directoryObject.GroupWareSyncDays != value.GroupWareSyncDays)) || ((this.m_directoryObject.GroupWareFlags != value.GroupWareFlags) || (this.m_directoryObject.GroupWareDefaultPattern != value.GroupWareDefaultPattern)))
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting GroupWare settings for {0}\r\nCurrent GroupWareAutoEnabled: {1}\r\nCurrent GroupWareSyncDays: {2}\r\nCurrent GroupWareFlags: {3}\r\nCurrent GroupWareDefaultPattern: {4}\r\nNew GroupWareAutoEnabled: {5}\r\nNew GroupWareSyncDays: {6}\r\nNew GroupWareFlags: {7}\r\nNew GroupWareDefaultPattern: {8}", new object[]
                                {
                                    this.m_userName, m_directoryObject.GroupWareAutoEnabled, m_directoryObject.GroupWareSyncDays, m_directoryObject.GroupWareFlags.ToString(), m_directoryObject.GroupWareDefaultPattern.ToString(), value.GroupWareAutoEnabled, value.GroupWareSyncDays, value.GroupWareFlags.ToString(), value.GroupWareDefaultPattern.ToString()
                                }));
                               
                                // The write is allowed when GroupWareData is not read-only, or
                                // when no groupware default pattern is stored yet; in the latter
                                // case the mask is bypassed.
                                if ((this.m_directoryObject.GroupWareDefaultPattern.IsEmptyGuid || ((readonlyMask & AUPUserConfigData.GroupWareData) == 0)))
                                {
                                    m_directoryObject.GroupWareAutoEnabled = value.GroupWareAutoEnabled;
                                    m_directoryObject.GroupWareSyncDays = value.GroupWareSyncDays;
                                    m_directoryObject.GroupWareFlags = value.GroupWareFlags;
                                    // An empty incoming pattern keeps the stored one, and a
                                    // pattern missing from m_patterns raises
                                    // ArgumentOutOfRangeException. Here the GUID is written
                                    // straight onto the directory object instead of going through
                                    // SetDefaultAppointmentPattern.
                                    if (!value.GroupWareDefaultPattern.IsEmptyGuid)
                                    {
                                        lock (m_patternsLock)
                                        {
                                            if (!m_patterns.Contains(value.GroupWareDefaultPattern))
                                            {
                                                throw new ArgumentOutOfRangeException();
                                            }
                                        }
                                        m_directoryObject.GroupWareDefaultPattern = value.GroupWareDefaultPattern;
                                    }
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting GroupWare settings for {0} is not allowed", new object[] { this.m_userName }));
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }
                            // The local sync type and the GroupWareOutlook365 fields are copied
                            // together whenever any one of them differs. No read-only bit is
                            // consulted for this group and it is not logged.
                            if (this.m_directoryObject.GroupWareLocalSyncType != value.GroupWareLocalSyncType ||
                                this.m_directoryObject.GroupWareOutlook365AppId != value.GroupWareOutlook365AppId ||
                                this.m_directoryObject.GroupWareOutlook365AppName != value.GroupWareOutlook365AppName ||
                                this.m_directoryObject.GroupWareOutlook365ClientSecret != value.GroupWareOutlook365ClientSecret ||
                                this.m_directoryObject.GroupWareOutlook365Tenant != value.GroupWareOutlook365Tenant ||
                                this.m_directoryObject.GroupWareOutlook365RedirectUrl != value.GroupWareOutlook365RedirectUrl)
                            {
                                m_directoryObject.GroupWareLocalSyncType = value.GroupWareLocalSyncType;
                                m_directoryObject.GroupWareOutlook365AppId = value.GroupWareOutlook365AppId;
                                m_directoryObject.GroupWareOutlook365AppName = value.GroupWareOutlook365AppName;
                                m_directoryObject.GroupWareOutlook365ClientSecret = value.GroupWareOutlook365ClientSecret;
                                m_directoryObject.GroupWareOutlook365Tenant = value.GroupWareOutlook365Tenant;
                                m_directoryObject.GroupWareOutlook365RedirectUrl = value.GroupWareOutlook365RedirectUrl;
                            }

                            // The SkypeForBusiness sync type, server-side method and one-way flag
                            // are compared, logged and written together under the
                            // SkypeForBusinessData bit.
                            if (this.m_directoryObject.SkypeForBusinessSyncType != value.SkypeForBusinessSyncType ||
                                 this.m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer != value.SkypeForBusinessPresenceSyncMethodByServer ||
                                 this.m_directoryObject.SkypeForBusinessPresenceSyncOneWay != value.SkypeForBusinessPresenceSyncOneWay)
                            {
                                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("SkypeForBusiness settings for {0} were changed\r\nCurrent SkypeForBusinessSyncType: {1}\r\nCurrent SkypeForBusinessPresenceSyncMethodByServer: {2}\r\nCurrent SkypeForBusinessPresenceSyncOneWay: {3}\r\nNew SkypeForBusinessSyncType: {4}\r\nNew SkypeForBusinessPresenceSyncMethodByServer: {5}\r\nNew SkypeForBusinessPresenceSyncOneWay: {6}", new object[]
                                {
                                    this.m_userName, m_directoryObject.SkypeForBusinessSyncType.ToString(), m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer.ToString(), m_directoryObject.SkypeForBusinessPresenceSyncOneWay.ToString(), value.SkypeForBusinessSyncType.ToString(), value.SkypeForBusinessPresenceSyncMethodByServer.ToString(), value.SkypeForBusinessPresenceSyncOneWay.ToString()
                                }));
                                if ((readonlyMask & AUPUserConfigData.SkypeForBusinessData) == 0)
                                {
                                    m_directoryObject.SkypeForBusinessSyncType = value.SkypeForBusinessSyncType;
                                    m_directoryObject.SkypeForBusinessPresenceSyncMethodByServer = value.SkypeForBusinessPresenceSyncMethodByServer;
                                    m_directoryObject.SkypeForBusinessPresenceSyncOneWay = value.SkypeForBusinessPresenceSyncOneWay;
                                }
                                else
                                {
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.UserConfig_set", new ATFormatString("Setting SkypeForBusiness settings for {0} is not allowed", new object[] { this.m_userName }));
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }

                            // The MsTeams sync type and remember-account flag are guarded by
                            // MsTeamsData. A refusal here throws without a debug log entry first.
                            if (this.m_directoryObject.MsTeamsSyncType != value.MsTeamsSyncType ||
                                this.m_directoryObject.MsTeamsRememberAccount != value.MsTeamsRememberAccount)
                            {
                                if ((readonlyMask & AUPUserConfigData.MsTeamsData) == 0)
                                {
                                    m_directoryObject.MsTeamsSyncType = value.MsTeamsSyncType;
                                    m_directoryObject.MsTeamsRememberAccount = value.MsTeamsRememberAccount;
                                }
                                else
                                {
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }

                            // The whitelists are compared by their ToString texts with null
                            // propagation. Two nulls are equal, null against a non-null whitelist
                            // counts as a change, and two objects with the same text count as
                            // unchanged.
                            if (this.m_directoryObject.MicrophoneUsageSyncEnabled != value.MicrophoneUsageSyncEnabled ||
                                this.m_directoryObject.MicrophoneUsageSyncWhitelist?.ToString() != value.MicrophoneUsageSyncWhitelist?.ToString())
                            {
                                if ((readonlyMask & AUPUserConfigData.MicrophoneUsageSyncData) == 0)
                                {
                                    m_directoryObject.MicrophoneUsageSyncEnabled = value.MicrophoneUsageSyncEnabled;
                                    m_directoryObject.MicrophoneUsageSyncWhitelist = value.MicrophoneUsageSyncWhitelist;
                                }
                                else
                                {
                                    throw new AUPAccessDeniedException(ResX.Ids_AUPUserConfigModifyDeniedExceptionObj(this.m_userName));
                                }
                            }

                            // On the first attempt the write runs only when IsDirty shows a
                            // change. On any retry it always runs.
                            if (m_directoryObject.IsDirty || retries != ModifyDbRetryMaxCount)
                            {
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("Modifying directory object for user {0}", new object[] { ResX.Ids_UserNameText(this.m_userName) }));
                                // Modify receives false only when retries is 1, which is the last
                                // permitted attempt; every earlier attempt passes true.
                                m_directoryObject.Modify((retries != 1));
                                // Listeners are notified with a collection holding only this
                                // user's GUID, and only after Modify returned without throwing.
                                IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection() { m_userGuid });
                            }
                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("UserConfig for {0} successfully set", new object[] { ResX.Ids_UserNameText(this.m_userName) }));
                        }
                    }
                    catch (ATDirectoryModifiedException exception)
                    {
                        // Only directory conflicts are retried. This catch is matched before the
                        // general one, so when attempts run out the exception is rethrown without
                        // the reload done there.
                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("{0}\r\n{1}\r\n{2}", new object[] { ResX.Ids_UserNameText(this.m_userName), retries.ToString(), exception.ToString() }));
                        retries--;
                        if (retries == 0)
                        {
                            throw;
                        }
                        // A random wait of 0 to 99 ms spreads out competing writers before the
                        // next attempt.
                        Thread.Sleep(new Random().Next(0, 100));
                        continue;
                    }
                    catch (Exception exception)
                    {
                        // Every other failure is logged at error level before the reload and
                        // rethrow. This covers access refusals, ArgumentOutOfRangeException for an
                        // unknown pattern, and errors from Read or Modify.
                        Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UserConfig_set", new ATFormatString("{0}\r\n{1}", new object[]
                        {
                            ResX.Ids_UserNameText(this.m_userName),
                            exception.ToString()
                        }));
                        // A refused set leaves nothing behind: the groups assigned before the
                        // refusal are dropped by reading the directory object again.
                        lock (m_directoryObjectLock)
                        {
                            this.m_directoryObject.Read(this.m_userGuid);
                        }
                        throw;
                    }
                    // Reached only after an attempt finished without an exception; it leaves the
                    // retry loop.
                    break;
                }
            }
        }

        /// <summary>
        /// True when neither DoNotCreateOutOfOfficeAppointments nor DoNotCreatePresenceAppointments
        /// is set in the stored groupware flags; either bit makes it false.
        /// </summary>
        private bool SkipAppointmentsWithoutPatterns
        {
            get
            {
                lock (m_directoryObjectLock)
                {
                    return (m_directoryObject.GroupWareFlags & (AUPGroupWareFlags.DoNotCreateOutOfOfficeAppointments | AUPGroupWareFlags.DoNotCreatePresenceAppointments)) == 0;
                }
            }
        }

        /// <summary>
        /// True only when neither PrivateColleague nor PublicColleague is set in the stored
        /// groupware flags.
        /// </summary>
        private bool ShowAppointmentsSubject
        {
            get
            {
                lock (m_directoryObjectLock)
                {
                    return (m_directoryObject.GroupWareFlags & (AUPGroupWareFlags.PrivateColleague | AUPGroupWareFlags.PublicColleague)) == 0;
                }
            }
        }

        /// <summary>
        /// Liefert die Datenfähigkeiten (Caps) zu Terminen
        /// </summary>
        /// <returns>Datenfähigkeiten (Caps)</returns>
        public StringCollection GetAppointmentDataCaps(string a_identifier)
        {
            // Asks the data services registered for a_identifier for this user's caps, passing an
            // empty GUID and m_capsTimeout. Missing services or a null answer yield an empty
            // collection rather than null. Exceptions are logged and rethrown.
            try
            {
                IAUPDataServices dataServices = Telephony.GetDataServices(a_identifier);
                if (dataServices != null)
                {
                    StringCollection caps = dataServices.GetCaps(m_userGuid, ATGuid.EmptyGuid(), m_capsTimeout);
                    if (caps != null)
                    {
                        return caps;
                    }
                }
                return new StringCollection();
            }
            catch (Exception exception)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetAppointmentDataCaps", new ATFormatString("{0}\r\n{1}", new object[] {
                            ResX.Ids_UserNameText(m_userName),
                            exception.ToString()
                }));
                throw;
            }
        }


        /// <summary>
        /// prüft, ob eine Lizenz für das Presense und das dazugehörige (optionale) Caps Modul
        /// vorhanden ist
        /// </summary>
        /// <param name="a_bThrow">es wird im Fehlerfall exceptiion geworfen: true. ansonsten false</param>
        /// <returns></returns>
        /// <exception cref="AUPLicenseException">Die Lizenz ist entweder nicht vorhanden oder nicht verfügbar </exception>
        public bool LicenseCheck(bool a_bThrow)
        {
            // Success means IsLicenseAvailable returned without throwing. With a_bThrow false any
            // exception becomes false; with true it is rethrown unchanged.
            try
            {
                IsLicenseAvailable();
            }
            catch
            {
                if (a_bThrow) throw;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Liefert, soweit vorhanden, die Liste der zugelässigen Termintypen
        /// </summary>
        public AUPAppointmentStatusCollection AppointmentStatusList
        {
            // Combines the global status list with this user's m_statusGuids. Each entry of the
            // cloned global list is marked Active when the user's list holds its GUID, cloned
            // again into the result, and the result is sorted. An entry whose processing throws is
            // logged and left out, so the result can be shorter than the global list.
            get
            {
                AUPAppointmentStatusCollection statusList = new AUPAppointmentStatusCollection();
                AUPAppointmentStatusCollection intStatusList = IntUserPresenceServices.Instance.AppointmentStatusList.Clone(false);
                // SyncRoot is held for the whole loop, so every membership test sees the same user
                // list.
                lock (m_statusGuids.SyncRoot)
                {
                    foreach (AUPAppointmentStatus intStatus in intStatusList)
                    {
                        try
                        {
                            if (m_statusGuids.Contains(intStatus.StatusGuid))
                            {
                                intStatus.Active = true;
                            }
                            else
                            {
                                intStatus.Active = false;
                            }
                            statusList.Add(intStatus.Clone(true));
                        }
                        catch (Exception e)
                        {
                            Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.AppointmentStatusList", new ATFormatString("{0}\r\n{1}", new object[] {
                                ResX.Ids_UserNameText(m_userName),
                                e.ToString()
                            }));
                        }
                    }
                }
                // Sorting runs outside the lock and touches only the result.
                statusList.SortIndex(true);
                return statusList;
            }
        }

        /// <summary>
        /// Liefert, soweit vorhanden, die Liste der zugelässigen Terminetypen in Form einer GUID-Liste
        /// </summary>
        public ATGuidCollection AppointmentStatusGuids
        {
            // Hands out m_statusGuids.Clone(), taken under the lock, rather than the field itself.
            get { lock (m_statusGuids.SyncRoot) { return m_statusGuids.Clone(); } }
            // Clears and refills the list under the lock, so readers that take SyncRoot never see
            // it half filled.
            internal set
            {
                lock (m_statusGuids.SyncRoot)
                {
                    m_statusGuids.Clear();
                    foreach (ATGuid guid in value)
                        m_statusGuids.Add(guid);
                }
                // DB-Save doesn't have to run within lock
                DBServices.SaveUserStatusListToDB(m_userGuid, value);
            }
        }

        /// <summary>
        /// Liefert die UserPresence-Version des Users
        /// </summary>
        public AUPVersion Version
        {
            get
            {
                return m_directoryObject.Version;
            }
        }

        /// <summary>
        /// Liefert die Liste der möglichen Panels
        /// </summary>
        /// <returns>String-Dictionary aller möglichen Panels</returns>
        public StringDictionary GetAllProfileNames(ATGuid a_statusGuid, string a_profileName)
        {
            // Independent of this user; it forwards straight to the shared IntUserPresenceServices
            // instance.
            return IntUserPresenceServices.Instance.GetAllProfileNames(a_statusGuid, a_profileName);
        }


        /// <summary>
        /// Liefert oder setzt die IAUPPolicy
        /// </summary>
        public AUPPolicy Policy
        {
            get
            {
                return m_policy;
            }
            internal set
            {
                m_policy = value;
            }
        }

        /// <summary>
        /// Stellt fest, ob der Benutzer ein bestimmtes Zugriffsrecht besitzt
        /// </summary>
        /// <param name="a_right">Name des Zugriffsrechts</param>
        /// <param name="a_throwException">bei true: löst eine AUPAccessDeniedException aus, falls der Benutzer die Rechte nicht besitzt</param>
        /// <returns>true, falls der Benutzer die Rechte besitzt</returns>
        private bool AccessCheck(string a_right, bool a_throwException = false)
        {
            // Rights are resolved by m_directoryObject against its RoleOwnerGuid, with the third
            // argument always false. A refusal is logged at debug level. With a_throwException
            // true it becomes AUPAccessDeniedException, otherwise false is returned.
            bool status = m_directoryObject.HasAccess(a_right, m_directoryObject.RoleOwnerGuid, false);
            if (!status)
            {
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.AccessCheck", ResX.Ids_AccessCheckFailed(m_userName, a_right));
                if (a_throwException)
                    throw new AUPAccessDeniedException(ResX.Ids_AccessCheckFailedObj(m_userName, a_right));
            }
            return status;
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Termine erstellen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayCreateAppointment
        {
            // The May... properties pass false, so a missing right comes back as false and
            // AccessCheck does not raise AUPAccessDeniedException.
            get { return AccessCheck("Appointment.RightCreate", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Termine ändern darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayModifyAppointment
        {
            get { return AccessCheck("Appointment.RightModify", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Termine löschen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayDeleteAppointment
        {
            get { return AccessCheck("Appointment.RightDelete", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Termine lesen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayReadAppointment
        {
            get { return AccessCheck("Appointment.RightRead", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer sein Bild angezeigt bekommen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowUserPicture
        {
            get { return AccessCheck("Appointment.ShowUserPicture", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Position angezeigt bekommen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowUserLocation
        {
            get { return AccessCheck("Appointment.ShowUserLocation", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine allgemeinen Status-Infos anzeigen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentCommonStatusInfo(bool a_public)
        {
            // a_public picks the right name: true checks Appointment.ShowInfoPublicCommonStatus,
            // false checks Appointment.ShowInfoPrivateCommonStatus. The Show... methods below
            // follow the same pattern.
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicCommonStatus" : "Appointment.ShowInfoPrivateCommonStatus", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Status-Infos für das Team anzeigen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentTeamStatusInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicTeamStatus" : "Appointment.ShowInfoPrivateTeamStatus", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Status-Infos sehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentAllStatusInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicAllStatus" : "Appointment.ShowInfoPrivateAllStatus", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Status-Infos im Unternehmen sehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentCompanyTextInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicCompanyText" : "Appointment.ShowInfoPrivateCompanyText", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer seine Status-Infos im Team sehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentTeamTextInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicTeamText" : "Appointment.ShowInfoPrivateTeamText", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer das Panel sehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentProfileNameInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicProfileName" : "Appointment.ShowInfoPrivateProfileName", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer die Terminzeiten sehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentPeriodInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicPeriod" : "Appointment.ShowInfoPrivatePeriod", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer den Versteller einsehen darf
        /// </summary>
        /// <param name="a_public">Benutzeransicht (true: öffentlich; false: privat)</param>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayShowAppointmentCreatorInfo(bool a_public)
        {
            return AccessCheck(a_public ? "Appointment.ShowInfoPublicCreator" : "Appointment.ShowInfoPrivateCreator", false);
        }

        /// <summary>
        /// Liefert true, falls der Benutzer Terminvorlagen erstellen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayCreateAppointmentPattern
        {
            // These are the same right names the UserConfig accessors demand: RightRead for the
            // getter, RightCreate for the setter.
            get { return AccessCheck("AppointmentPattern.RightCreate", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer Terminvorlagen ändern darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayModifyAppointmentPattern
        {
            get { return AccessCheck("AppointmentPattern.RightModify", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer Terminvorlagen löschen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayDeleteAppointmentPattern
        {
            get { return AccessCheck("AppointmentPattern.RightDelete", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer Terminvorlagen lesen darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayReadAppointmentPattern
        {
            get { return AccessCheck("AppointmentPattern.RightRead", false); }
        }

        /// <summary>
        /// Liefert true, falls der Benutzer Terminvorlagen enumerieren darf
        /// </summary>
        /// <exception cref="AUPAccessDeniedException">Wird ausgelöst, falls der Benutzer eine UserPresence-Funktion unzulässigerweise aufruft</exception>
        public bool MayEnumerateAppointmentPattern
        {
            get { return AccessCheck("AppointmentPattern.RightEnumerate", false); }
        }

        /// <summary>
        /// Requires Appointment.RightModify first. The data services for a_identifier then decide,
        /// with this user as owner and the current appointment's creator. Any exception gives
        /// false, including one raised while the current appointment is still unknown.
        /// </summary>
        public bool MaySetAppointmentData(string a_identifier)
        {
            try
            {
                if (AccessCheck("Appointment.RightModify", false))
                {
                    // With no current appointment, a warning is logged and an update cycle is
                    // started before the creator is read from m_actualAppointment.
                    if (m_actualAppointment == null)
                    {
                        Log.Module.LOG_WARNING("AUPUserPresence.MaySetAppointmentData", new ATFormatString("The current appointment for {0} is unknown. Starting update cycle.", new object[] { ResX.Ids_UserNameText(m_userName) }));
                        StartUpdateCycle();
                    }
                    return MaySetAppointmentData(m_userGuid, m_actualAppointment.CreationUser, a_identifier);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With no data services registered for a_identifier the answer is true; otherwise
        /// MayActivate decides, and an exception from it gives false.
        /// </summary>
        private bool MaySetAppointmentData(ATGuid a_ownerGuid, ATGuid a_creatorGuid, string a_identifier)
        {
            try
            {
                IAUPDataServices dataServices = Telephony.GetDataServices(a_identifier);
                if (dataServices != null)
                    return dataServices.MayActivate(a_ownerGuid, a_creatorGuid);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Telephony.FilterAppointmentData makes the decision; its result is returned unchanged,
        /// and an exception counts as false.
        /// </summary>
        private bool FilterAppointmentData(ATGuid a_ownerGuid, ATGuid a_creatorGuid, IntAppointment a_appointment)
        {
            try
            {
                if (!Telephony.FilterAppointmentData(a_ownerGuid, a_creatorGuid, a_appointment))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
