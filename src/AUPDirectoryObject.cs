/*
 * Holds one user's presence settings as a secured directory object and declares the access rights
 * tied to that class. Each persisted setting lives in a private field mapped to a directory
 * attribute, and each public property reads or converts that field. Every setter that changes a
 * value raises a shared dirty flag. Callers read IsDirty to see whether anything changed and call
 * ResetDirtyFlag to clear it. Role inheritance comes from a role owner GUID kept as a string, and
 * the two-argument constructor sets Owner while a system token is pushed.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.UserPresence
{
  // Registers the class under its directory class name and declares its rights: create, modify,
  // delete and read for appointment statuses, appointments and appointment patterns, plus
  // enumerate for patterns and visibility and federation rights. Every right lists the same two
  // privilege names. Rights with DisplNameIds take their display and description text from
  // resource ids, while those with DisplNameStr use the literal string as the display name.
  [ATDirectoryClass("calberelAtlasUserPresence")]
  [Serializable]
  [ATRight("AppointmentStatus.RightCreate", DisplNameIds = "UserPresence:ids_rightAppointmentStatusCreate", DescriptionIds = "UserPresence:ids_rightAppointmentStatusCreateDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentStatus.RightModify", DisplNameIds = "UserPresence:ids_rightAppointmentStatusModify", DescriptionIds = "UserPresence:ids_rightAppointmentStatusModifyDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentStatus.RightDelete", DisplNameIds = "UserPresence:ids_rightAppointmentStatusDelete", DescriptionIds = "UserPresence:ids_rightAppointmentStatusDeleteDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentStatus.RightRead", DisplNameIds = "UserPresence:ids_rightAppointmentStatusRead", DescriptionIds = "UserPresence:ids_rightAppointmentStatusReadDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.RightCreate", DisplNameIds = "UserPresence:ids_rightAppointmentCreate", DescriptionIds = "UserPresence:ids_rightAppointmentCreateDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.RightModify", DisplNameIds = "UserPresence:ids_rightAppointmentModify", DescriptionIds = "UserPresence:ids_rightAppointmentModifyDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.RightDelete", DisplNameIds = "UserPresence:ids_rightAppointmentDelete", DescriptionIds = "UserPresence:ids_rightAppointmentDeleteDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.RightRead", DisplNameIds = "UserPresence:ids_rightAppointmentRead", DescriptionIds = "UserPresence:ids_rightAppointmentReadDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicCommonStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicCommonStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicCommonStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicTeamStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicTeamStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicTeamStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicAllStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicAllStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicAllStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicCompanyText", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicCompanyText", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicCompanyTextDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicTeamText", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicTeamText", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicTeamTextDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicProfileName", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicProfileName", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicProfileNameDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicPeriod", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicPeriod", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicPeriodDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPublicCreator", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPublicCreator", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPublicCreatorDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateCommonStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCommonStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCommonStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateTeamStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateTeamStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateTeamStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateAllStatus", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateAllStatus", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateAllStatusDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateCompanyText", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCompanyText", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCompanyTextDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateTeamText", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateTeamText", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateTeamTextDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateProfileName", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateProfileName", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateProfileNameDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivatePeriod", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivatePeriod", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivatePeriodDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowInfoPrivateCreator", DisplNameIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCreator", DescriptionIds = "UserPresence:ids_rightAppointmentShowInfoPrivateCreatorDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowUserName", DisplNameStr = "Appointment.ShowUserName", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowUserEmail", DisplNameStr = "Appointment.ShowUserEmail", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowUserCompany", DisplNameStr = "Appointment.ShowUserCompany", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowUserPicture", DisplNameStr = "Appointment.ShowUserPicture", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Appointment.ShowUserLocation", DisplNameStr = "Appointment.ShowUserLocation", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]

  [ATRight("AppointmentPattern.RightCreate", DisplNameIds = "UserPresence:ids_rightAppointmentPatternCreate", DescriptionIds = "UserPresence:ids_rightAppointmentPatternCreateDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentPattern.RightModify", DisplNameIds = "UserPresence:ids_rightAppointmentPatternModify", DescriptionIds = "UserPresence:ids_rightAppointmentPatternModifyDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentPattern.RightDelete", DisplNameIds = "UserPresence:ids_rightAppointmentPatternDelete", DescriptionIds = "UserPresence:ids_rightAppointmentPatternDeleteDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentPattern.RightRead", DisplNameIds = "UserPresence:ids_rightAppointmentPatternRead", DescriptionIds = "UserPresence:ids_rightAppointmentPatternReadDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("AppointmentPattern.RightEnumerate", DisplNameIds = "UserPresence:ids_rightAppointmentPatternEnumerate", DescriptionIds = "UserPresence:ids_rightAppointmentPatternEnumerateDesc", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]

  [ATRight("Federation.Allow.Chat", DisplNameStr = "Federation.Allow.Chat", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  [ATRight("Federation.Allow.ScreenSharing", DisplNameStr = "Federation.Allow.ScreenSharing", Privileges = new string[] { "XSPrivilegAllAllowed", "XSPrivilegBackupRestore" })]
  internal class AUPDirectoryObject : ATDirectoryClassSecured
  {
    // Change tracker shared by all setters. It has no directory member attribute, so it is not one
    // of the mapped settings. It becomes true only when a setter stores a value that differs from
    // the current one, and it goes back to false only through ResetDirtyFlag.
    private bool m_isDirty = false;
    // The role owner GUID is kept in string form and converted in RoleOwnerGuid. It has no member
    // attribute, and its setter leaves m_isDirty unchanged.
    private string m_roleOwnerGuid = String.Empty;

    // The mapped fields below set the defaults a new object starts with. Field initializers bypass
    // the property setters, so none of these defaults raise m_isDirty.
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareAutoEnabled")]
    private bool m_groupWareAutoEnabled = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareSyncCalendarMethodeByServer")]
    private bool m_groupWareSyncCalendarMethodeByServer = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareLocalSyncType")]
    private int m_groupWareLocalSyncType = (int)AUPGroupWareLocalSyncType.None;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareOutlook365AppId")]
    private string m_groupWareOutlook365AppId = string.Empty;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareOutlook365AppName")]
    private string m_groupWareOutlook365AppName = string.Empty;
    // Stored and returned as plain text, with no transformation in this class.
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareOutlook365ClientSecret")]
    private string m_groupWareOutlook365ClientSecret = string.Empty;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareOutlook365Tenant")]
    private string m_groupWareOutlook365Tenant = string.Empty;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareOutlook365RedirectUrl")]
    private string m_groupWareOutlook365RedirectUrl = string.Empty;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareSyncDays")]
    private int m_groupWareSyncDays = 30;
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareDefaultPattern")]
    private ATGuid m_groupWareDefaultPattern = ATGuid.EmptyGuid();
    [ATDirectoryClassMember("calberelAtlasUserPresence_groupWareFlags")]
    private int m_groupWareFlags = (int)AUPGroupWareFlags.None;
    [ATDirectoryClassMember("calberelAtlasUserPresence_awayAutoEnabled")]
    private bool m_awayAutoEnabled = true;
    [ATDirectoryClassMember("calberelAtlasUserPresence_awayAutoMinutes")]
    private int m_awayAutoMinutes = 10;
    [ATDirectoryClassMember("calberelAtlasUserPresence_awayFlags")]
    private int m_awayFlags = (int)AUPAwayFlags.None;
    [ATDirectoryClassMember("calberelAtlasUserPresence_signedOnAutoEnabled")]
    private bool m_signedOnAutoEnabled = true;
    [ATDirectoryClassMember("calberelAtlasUserPresence_signedOffAutoEnabled")]
    private bool m_signedOffAutoEnabled = true;
    [ATDirectoryClassMember("calberelAtlasUserPresence_agentEnabled")]
    private bool m_agentEnabled = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_agentID", 256)]
    private string m_agentID = "";
    [ATDirectoryClassMember("calberelAtlasUserPresence_agentPIN", 256)]
    private string m_agentPIN = "";
    [ATDirectoryClassMember("calberelAtlasUserPresence_version")]
    private int m_version = (int)(AUPVersion.Version1);
    [ATDirectoryClassMember("calberelAtlasUserPresence_skypeForBusinessSyncType")]
    private int m_skypeForBusinessSyncType;
    [ATDirectoryClassMember("calberelAtlasUserPresence_skypeForBusinessPresenceSyncMethodByServer")]
    private bool m_skypeForBusinessPresenceSyncMethodByServer = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_skypeForBusinessPresenceSyncOneWay")]
    private bool m_skypeForBusinessPresenceSyncOneWay = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_msTeamsSyncType")]
    private int m_msTeamsSyncType;
    [ATDirectoryClassMember("calberelAtlasUserPresence_msTeamsRememberAccount")]
    private bool m_msTeamsRememberAccount;
    [ATDirectoryClassMember("calberelAtlasUserPresence_microphoneUsageSyncEnabled")]
    private bool m_microphoneUsageSyncEnabled = false;
    [ATDirectoryClassMember("calberelAtlasUserPresence_microphoneUsageSyncWhitelist", -1)]
    private MicrophoneUsageSyncProcessEntryCollection m_microphoneUsageSyncWhitelist = new MicrophoneUsageSyncProcessEntryCollection();

    // Used when no container is given. The role owner is set to the empty GUID, so
    // GetRoleParentGuid returns an empty ATGuid and not one parsed from an unset string.
    public AUPDirectoryObject()
    {
      RoleOwnerGuid = ATGuid.EmptyGuid();
    }

    // Binds the settings to a user and a public container. The container becomes the role parent,
    // and the user becomes Owner.
    public AUPDirectoryObject(ATGuid a_userGuid, ATGuid a_publicContainerGuid)
    {
      // This is set before Owner so the role parent is in place when the owner is assigned.
      RoleOwnerGuid = a_publicContainerGuid;
      // Unfortunately the app user isn't authorized to modify the owner attribute. So we use a system token here
      ATAuthenticationServices.PushSystemToken();
      // The push happens before the try so that the pop in finally runs only after a successful
      // push. If the Owner assignment throws, the system token is still popped and the token stack
      // stays balanced.
      try
      {
        Owner = a_userGuid;
      }
      finally
      {
        // Restores whatever authentication token was active before the push, so the rest of the
        // constructor runs under the caller's identity again.
        ATAuthenticationServices.PopAuthenticationToken();
      }
    }

    // Supplies the role parent for the secured base class. It returns the container GUID given at
    // construction, or the empty GUID from the default constructor.
    public override ATGuid GetRoleParentGuid()
    {
      return this.RoleOwnerGuid;
    }

    // Converts to string on write and builds a new ATGuid from that string on every read. Callers
    // therefore get a fresh ATGuid each time rather than a stored instance.
    public ATGuid RoleOwnerGuid
    {
      set
      {
        m_roleOwnerGuid = value.ToString();
      }
      get
      {
        return new ATGuid(m_roleOwnerGuid);
      }
    }

    // The setters below follow one pattern: the field is written and m_isDirty raised only when
    // the new value differs, so assigning the current value again leaves the flag as it was.
    public bool GroupWareAutoEnabled
    {
      get
      {
        return m_groupWareAutoEnabled;
      }
      set
      {
        if (m_groupWareAutoEnabled != value)
        {
          m_groupWareAutoEnabled = value;
          m_isDirty = true;
        }
      }
    }
    // The member name keeps its spelling, "Methode", because the attribute name above uses the
    // same spelling.
    public bool GroupWareSyncCalendarMethodeByServer
    {
      get
      {
        return m_groupWareSyncCalendarMethodeByServer;
      }
      set
      {
        if (m_groupWareSyncCalendarMethodeByServer != value)
        {
          m_groupWareSyncCalendarMethodeByServer = value;
          m_isDirty = true;
          // Switching the server method on forces the local sync type to None through its
          // property, which also raises m_isDirty if the type was different. For example, if the
          // local type was not None and this is set to true, GroupWareLocalSyncType reads None
          // afterwards. Switching back to false does not restore the earlier local type. Setting
          // GroupWareLocalSyncType does not touch this flag.
          if (m_groupWareSyncCalendarMethodeByServer)
          {
            GroupWareLocalSyncType = AUPGroupWareLocalSyncType.None;
          }
        }
      }
    }

    // The getter casts the stored int without checking whether it names a defined enum member.
    public AUPGroupWareLocalSyncType GroupWareLocalSyncType
    {
      get
      {
        return (AUPGroupWareLocalSyncType)m_groupWareLocalSyncType;
      }
      set
      {
        if (m_groupWareLocalSyncType != (int)value)
        {
          m_groupWareLocalSyncType = (int)value;
          m_isDirty = true;
        }
      }
    }

    // Strings are compared with the string != operator, which compares by value. These Outlook365
    // setters perform no null or length check, so null is stored like any other value.
    public string GroupWareOutlook365AppId
    {
      get
      {
        return m_groupWareOutlook365AppId;
      }
      set
      {
        if (m_groupWareOutlook365AppId != value)
        {
          m_groupWareOutlook365AppId = value;
          m_isDirty = true;
        }
      }
    }
    public string GroupWareOutlook365AppName
    {
      get
      {
        return m_groupWareOutlook365AppName;
      }
      set
      {
        if (m_groupWareOutlook365AppName != value)
        {
          m_groupWareOutlook365AppName = value;
          m_isDirty = true;
        }
      }
    }
    public string GroupWareOutlook365ClientSecret
    {
      get
      {
        return m_groupWareOutlook365ClientSecret;
      }
      set
      {
        if (m_groupWareOutlook365ClientSecret != value)
        {
          m_groupWareOutlook365ClientSecret = value;
          m_isDirty = true;
        }
      }
    }
    // Uses the same value-comparison and dirty pattern as the other Outlook365 string properties.
    public string GroupWareOutlook365Tenant
    {
      get
      {
        return m_groupWareOutlook365Tenant;
      }
      set
      {
        if (m_groupWareOutlook365Tenant != value)
        {
          m_groupWareOutlook365Tenant = value;
          m_isDirty = true;
        }
      }
    }
    public string GroupWareOutlook365RedirectUrl
    {
      get
      {
        return m_groupWareOutlook365RedirectUrl;
      }
      set
      {
        if (m_groupWareOutlook365RedirectUrl != value)
        {
          m_groupWareOutlook365RedirectUrl = value;
          m_isDirty = true;
        }
      }
    }
    // Accepts 1 through 500 days. For example, 0 or 501 throws ArgumentOutOfRangeException before
    // any comparison, so an invalid value is never stored and m_isDirty stays as it was.
    public int GroupWareSyncDays
    {
      get
      {
        return m_groupWareSyncDays;
      }
      set
      {
        if (value <= 0 || value > 500)
        {
          throw new ArgumentOutOfRangeException();
        }

        if (m_groupWareSyncDays != value)
        {
          m_groupWareSyncDays = value;
          m_isDirty = true;
        }
      }
    }
    // Change detection here relies on the != operator that ATGuid provides.
    public ATGuid GroupWareDefaultPattern
    {
      get
      {
        return m_groupWareDefaultPattern;
      }
      set
      {
        if (m_groupWareDefaultPattern != value)
        {
          m_groupWareDefaultPattern = value;
          m_isDirty = true;
        }
      }
    }
    // The whole combined flag value is compared as one int, so changing any single bit counts as a
    // change and marks the object dirty.
    public AUPGroupWareFlags GroupWareFlags
    {
      get
      {
        return (AUPGroupWareFlags)m_groupWareFlags;
      }
      set
      {
        if (m_groupWareFlags != (int)value)
        {
          m_groupWareFlags = (int)value;
          m_isDirty = true;
        }
      }
    }
    public bool AwayAutoEnabled
    {
      get
      {
        return m_awayAutoEnabled;
      }
      set
      {
        if (m_awayAutoEnabled != value)
        {
          m_awayAutoEnabled = value;
          m_isDirty = true;
        }
      }
    }
    // Accepts 1 through 120 minutes. Values of 0 or below, or above 120, throw
    // ArgumentOutOfRangeException without changing the field or the dirty flag.
    public int AwayAutoMinutes
    {
      get
      {
        return m_awayAutoMinutes;
      }
      set
      {
        if (value <= 0 || value > 120)
        {
          throw new ArgumentOutOfRangeException();
        }

        if (m_awayAutoMinutes != value)
        {
          m_awayAutoMinutes = value;
          m_isDirty = true;
        }
      }
    }
    // Stored as int like GroupWareFlags, and any difference in the combined value raises
    // m_isDirty.
    public AUPAwayFlags AwayFlags
    {
      get
      {
        return (AUPAwayFlags)m_awayFlags;
      }
      set
      {
        if (m_awayFlags != (int)value)
        {
          m_awayFlags = (int)value;
          m_isDirty = true;
        }
      }
    }
    public bool SignedOnAutoEnabled
    {
      get
      {
        return m_signedOnAutoEnabled;
      }
      set
      {
        if (m_signedOnAutoEnabled != value)
        {
          m_signedOnAutoEnabled = value;
          m_isDirty = true;
        }
      }
    }
    public bool SignedOffAutoEnabled
    {
      get
      {
        return m_signedOffAutoEnabled;
      }
      set
      {
        if (m_signedOffAutoEnabled != value)
        {
          m_signedOffAutoEnabled = value;
          m_isDirty = true;
        }
      }
    }
    public bool AgentEnabled
    {
      get
      {
        return m_agentEnabled;
      }
      set
      {
        if (m_agentEnabled != value)
        {
          m_agentEnabled = value;
          m_isDirty = true;
        }
      }
    }
    // Null is rejected with ArgumentOutOfRangeException before comparison, while the empty string,
    // which is also the default, is accepted.
    public string AgentID
    {
      get
      {
        return m_agentID;
      }
      set
      {
        if (value == null)
        {
          throw new ArgumentOutOfRangeException();
        }

        if (m_agentID != value)
        {
          m_agentID = value;
          m_isDirty = true;
        }
      }
    }
    // Applies the same null rule as AgentID: null throws, and any other string, including an empty
    // one, is stored when it differs.
    public string AgentPIN
    {
      get
      {
        return m_agentPIN;
      }
      set
      {
        if (value == null)
        {
          throw new ArgumentOutOfRangeException();
        }

        if (m_agentPIN != value)
        {
          m_agentPIN = value;
          m_isDirty = true;
        }
      }
    }

    // New objects default to AUPVersion.Version1. The setter does not check the range and stores
    // any cast enum value.
    public AUPVersion Version
    {
      get
      {
        return (AUPVersion)m_version;
      }
      set
      {
        if (m_version != (int)value)
        {
          m_version = (int)value;
          m_isDirty = true;
        }
      }
    }
    // Enum-backed like the other sync types, and the getter casts the stored int back unchecked.
    public AUPSkypeForBusinessSyncType SkypeForBusinessSyncType
    {
      get
      {
        return (AUPSkypeForBusinessSyncType)m_skypeForBusinessSyncType;
      }
      set
      {
        if (m_skypeForBusinessSyncType != (int)value)
        {
          m_skypeForBusinessSyncType = (int)value;
          m_isDirty = true;
        }
      }
    }

    // Stored independently of SkypeForBusinessSyncType. No setter here couples the two.
    public bool SkypeForBusinessPresenceSyncMethodByServer
    {
      get
      {
        return m_skypeForBusinessPresenceSyncMethodByServer;
      }
      set
      {
        if (m_skypeForBusinessPresenceSyncMethodByServer != value)
        {
          m_skypeForBusinessPresenceSyncMethodByServer = value;
          m_isDirty = true;
        }
      }
    }

    public bool SkypeForBusinessPresenceSyncOneWay
    {
      get
      {
        return m_skypeForBusinessPresenceSyncOneWay;
      }
      set
      {
        if (m_skypeForBusinessPresenceSyncOneWay != value)
        {
          m_skypeForBusinessPresenceSyncOneWay = value;
          m_isDirty = true;
        }
      }
    }

    // Follows the same int-backed enum pattern, and starts at 0 because its field has no
    // initializer.
    public AUPMsTeamsSyncType MsTeamsSyncType
    {
      get
      {
        return (AUPMsTeamsSyncType)m_msTeamsSyncType;
      }
      set
      {
        if (m_msTeamsSyncType != (int)value)
        {
          m_msTeamsSyncType = (int)value;
          m_isDirty = true;
        }
      }
    }

    // Its field has no initializer, so it starts false through the bool default.
    public bool MsTeamsRememberAccount
    {
      get
      {
        return m_msTeamsRememberAccount;
      }
      set
      {
        if (m_msTeamsRememberAccount != value)
        {
          m_msTeamsRememberAccount = value;
          m_isDirty = true;
        }
      }
    }

    // Independent of the whitelist below: toggling this does not alter the collection.
    public bool MicrophoneUsageSyncEnabled
    {
      get
      {
        return m_microphoneUsageSyncEnabled;
      }

      set
      {
        if (m_microphoneUsageSyncEnabled != value)
        {
          m_microphoneUsageSyncEnabled = value;
          m_isDirty = true;
        }
      }
    }

    // Only replacing the collection goes through this setter and raises m_isDirty. Adding or
    // removing entries on the collection the getter returned does not pass through this class, so
    // such edits leave IsDirty false. The setter also stores null without a check.
    public MicrophoneUsageSyncProcessEntryCollection MicrophoneUsageSyncWhitelist
    {
      get
      {
        return m_microphoneUsageSyncWhitelist;
      }

      set
      {
        if (m_microphoneUsageSyncWhitelist != value)
        {
          m_microphoneUsageSyncWhitelist = value;
          m_isDirty = true;
        }
      }
    }

    // True when any setter has stored a different value since construction or the last
    // ResetDirtyFlag. The RoleOwnerGuid setter never sets it.
    internal bool IsDirty
    {
      get
      {
        return m_isDirty;
      }
    }

    // Clears the flag without touching any setting. Calling it between a change and the point
    // where that change is acted on loses the record that the change happened.
    internal void ResetDirtyFlag()
    {
      m_isDirty = false;
    }
  }
}
