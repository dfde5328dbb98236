/*
 * Declares the contracts of the user presence service. IAUPUserPresence works on one user's
 * appointments, patterns and configuration. IAUPUserPresenceServices hands out those objects and
 * the shared status definitions, and raises change events for batches of users. IAUPConfigManager
 * handles templates and notices about users. Two remote contracts sit on top: IAUPClientContract
 * binds a client to a user through Attach and answers through IAUPClientCallbackContract, while
 * IAUPUserServiceContract takes the user in every call. IntEvents registers handlers and keeps the
 * link alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>A user's presence: appointments, patterns, configuration and the caller's rights on them.</summary>
	public interface IAUPUserPresence
	{
		ATGuid UserGuid { get; }
		/// <summary>
		/// The configuration and the pattern list can each be replaced whole through their setters;
		/// the other collections have only getters.
		/// </summary>
		AUPUserConfig UserConfig { get; set; }
		AUPPolicy Policy { get; }
		AUPAppointmentStatusCollection AppointmentStatusList { get; }
		AUPAppointmentPatternCollection AppointmentPatterns { get; set; }
		AUPAppointmentCollection Appointments { get; }
		AUPAppointment CurrentAppointment { get; }
		/// <summary>
		/// All four overloads return the new appointment's ATGuid. The out forms also return a
		/// second ATGuid, and the ref TimeSpan form lets the implementation change the caller's
		/// live time, so the caller must pass a variable.
		/// </summary>
		ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, AUPAddAppointmentFlags a_flags);
		ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, out ATGuid a_keepAliveGuid, AUPAddAppointmentFlags a_flags);
		ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, out ATGuid a_keepAliveGuid, ref TimeSpan a_liveTime, AUPAddAppointmentFlags a_flags);
		ATGuid AddAppointment(AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags);
		AUPAppointment GetAppointment(ATGuid a_appointmentGuid);
		void UpdateAppointment(AUPAppointment a_appointment);
		/// <summary>
		/// a_delete holds the Guids to remove and a_addOrUpdate the whole appointments. The default
		/// false applies only to calls made through this interface type, since C# takes optional
		/// values from the declaration the call binds to.
		/// </summary>
		void UpdateAppointments(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate, bool a_doIgnoreSkipAppointmentsWithoutPatterns = false);
		/// <summary>
		/// Takes the same two lists as UpdateAppointments, without the flag.
		/// </summary>
		void UpdateAppointmentsUserPresenceOnly(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate);
		/// <summary>
		/// Takes the calendar list data as one object instead of two lists; both remote contracts
		/// offer the same method.
		/// </summary>
		void UpdateAppointments2(CalendarAppointmentListData a_appointmentListData);
		void DeleteAppointment(ATGuid a_appointmentGuid);
		void DeleteAllAppointments();
		/// <summary>
		/// Unlike DeleteAllAppointments, it takes flags of the same type that AddAppointment uses.
		/// </summary>
		void DeleteCurrentAppointments(AUPAddAppointmentFlags a_flags);
		/// <summary>
		/// Appointment data is addressed by a string identifier, and GetAppointmentDataCaps and
		/// MaySetAppointmentData take the same identifier.
		/// </summary>
		AUPAppointmentData GetCurrentAppointmentData(string a_identifier);
		void SetCurrentAppointmentData(AUPAppointmentData a_data);
		AUPAppointmentPattern GetAppointmentPattern(ATGuid a_appointmentPatternGuid);
		void AddAppointmentPattern(AUPAppointmentPattern a_pattern);
		void UpdateAppointmentPattern(AUPAppointmentPattern a_pattern);
		void DeleteAppointmentPattern(ATGuid a_appointmentPatternGuid);
		AUPAppointmentPattern GetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid);
		void SetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid, ATGuid a_appointmentPatternGuid);
		AUPAppointmentInfo GetCurrentAppointmentInfo(string a_language);
		AUPAppointmentInfo GetNextAppointmentInfo(string a_language);
		AUPAppointmentInfo GetAppointmentInfo(DateTime a_dateTime, string a_language);
		/// <summary>
		/// Takes a key, a default and a new value, and returns a string. The overload with
		/// a_forceModify is the only form the client contract offers.
		/// </summary>
		string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue);
		string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue, bool a_forceModify);
		/// <summary>
		/// Returns the created ATGuid; the ref overload, like AddAppointment's, may change the live
		/// time passed in.
		/// </summary>
		ATGuid AddAutoSignedOff();
		ATGuid AddAutoSignedOff(ref TimeSpan a_liveTime);
		StringCollection GetAppointmentDataCaps(string a_identifier);
		/// <summary>
		/// The caller's rights; all are parameterless properties except MaySetAppointmentData,
		/// which depends on the identifier.
		/// </summary>
		bool MayCreateAppointment { get; }
		bool MayDeleteAppointment { get; }
		bool MayReadAppointment { get; }
		bool MayShowUserPicture { get; }
		bool MayShowUserLocation { get; }
		bool MayCreateAppointmentPattern { get; }
		bool MayReadAppointmentPattern { get; }
		bool MayDeleteAppointmentPattern { get; }
		bool MaySetAppointmentData(string a_identifier);
	}

	/// <summary>
	/// Both delegates carry a collection of user Guids, so one raise can report many users.
	/// </summary>
	public delegate void AUPOnAppointmentStatusChangedEventHandler(ATGuidCollection a_userGuids);

	public delegate void AUPOnConfigChangedEventHandler(ATGuidCollection a_userGuids);

	/// <summary>The presence service: status definitions, the standard statuses and the users' presence objects.</summary>
	public interface IAUPUserPresenceServices
	{
		event AUPOnAppointmentStatusChangedEventHandler OnAppointmentStatusChanged;
		event AUPOnConfigChangedEventHandler OnConfigChanged;
		void SaveAppointmentStatus(AUPAppointmentStatus a_status);
		AUPAppointmentStatus GetAppointmentStatus(ATGuid a_statusGuid);
		AUPKeepAliveInfo KeepAliveInfo { get; }
		IAUPUserPresence CurrentUserPresence { get; }
		void DeleteAppointmentStatus(ATGuid a_statusGuid);
		AUPAppointmentStatusCollection AppointmentStatusList { get; }
		ATGuidCollection AppointmentStatusGuids { get; }
		/// <summary>
		/// Returns the same interface as CurrentUserPresence, for a user named by Guid.
		/// </summary>
		IAUPUserPresence GetUserPresence(ATGuid a_userGuid);
		AUPResourceInfo ResourceInfo { get; set; }
		/// <summary>
		/// Eight get-only Guids for the standard statuses, each usable with GetAppointmentStatus.
		/// </summary>
		ATGuid StdSignedOffStatusGuid { get; }
		ATGuid StdAwayStatusGuid { get; }
		ATGuid StdSignedOnStatusGuid { get; }
		ATGuid StdBookedStatusGuid { get; }
		ATGuid StdDontDisturbStatusGuid { get; }
		ATGuid StdPauseStatusGuid { get; }
		ATGuid StdHolidayStatusGuid { get; }
		ATGuid StdSickStatusGuid { get; }
		/// <summary>
		/// Returns a bool and fills three out DateTimes. C# requires every out parameter to be
		/// assigned before a normal return, so callers get values even when the result is false.
		/// </summary>
		bool CheckUserStatusAndGetDateTimeBack(ATGuid a_userGuid, ATStringCollection a_filterAppointmentStatus, DateTime a_dtCallUTC, out DateTime a_dtBackUTC, out DateTime a_dtBackFirstUTC, out DateTime a_dtBackConcatUTC);
		/// <summary>
		/// The nullable result gives three outcomes, and a_agentId and a_agentPwd are null when
		/// left out.
		/// </summary>
		bool? AutoConfigProfileAgentData(ATGuid a_userGuid, string a_agentProvider, string a_agentId = null, string a_agentPwd = null);
	}

	/// <summary>Event registration and keep-alive of the presence service and its proxy.</summary>
	public abstract class IntEvents
	{
		/// <summary>
		/// Takes the base Delegate type, so a handler of any delegate type is accepted at compile
		/// time.
		/// </summary>
		public abstract void RegisterEvent(Delegate a_delegate);
		public abstract void UnregisterEvent(Delegate a_delegate);
		public abstract void KeepAlive();
	}

	/// <summary>Presence templates, which administrators assign to users and groups.</summary>
	public interface IAUPConfigManager
	{
		void Reset();
		ATGuidCollection GetUsersWithCalendarSync();
		ATGuid GetCurrentTemplateGuid(ATGuid a_ownerGuid);
		/// <summary>
		/// Both return the serialized template; GetTemplate adds an optional owner, which is null
		/// when left out.
		/// </summary>
		AUPUserPresenceTemplateSerial ACSys_GetTemplate(ATGuid a_guid, bool a_reference);
		AUPUserPresenceTemplateSerial GetTemplate(ATGuid a_guid, bool a_reference, string a_owner = null);
		AUPUserPresenceTemplateSerial CreateTemplate();
		ATGuid SaveTemplate(AUPUserPresenceTemplateSerial a_template);
		/// <summary>
		/// Returns an untyped ArrayList, so callers cast each element.
		/// </summary>
		ArrayList QueryTemplates(AUPTemplateQueryParam a_queryParam, string a_value);
		void DeleteTemplate(ATGuid a_guid);
		void TemplateAssignChanged();
		void UserNew(ATGuid a_userGuid, ATUserSerial a_user);
		/// <summary>
		/// UserChanged gets both the old and the new user object, while the other notices get a
		/// Guid.
		/// </summary>
		void UserChanged(ATUserSerial a_oldUser, ATUserSerial a_newUser);
		void UserRemoved(ATGuid a_userGuid);
		void UserMoved(ATGuid a_userGuid);
		void UserLanguageChanged(ATGuid a_userGuid, string a_language);
	}

	/// <summary>What a connected client is told.</summary>
	public interface IAUPClientCallbackContract
	{
		void OnStatusChanged();
		void OnConfigChanged();
	}

	/// <summary>The contract of a client connected for one user's presence.</summary>
	public interface IAUPClientContract
	{
		/// <summary>
		/// a_user is nullable, and the two flags are separate, so status and config events can be
		/// enabled independently.
		/// </summary>
		void Attach(ATGuid? a_user, bool a_enableStatusEvent, bool a_enableConfigEvent);
		void Detach();
		AUPSystemCaps GetSystemCaps();
		AUPUserCaps GetUserCaps();
		/// <summary>
		/// Synchronous and Task-based forms of the same capability query, as in the user service
		/// contract.
		/// </summary>
		Task<AUPUserCaps> GetUserCapsAsync();
		AUPUserConfig GetUserConfig();
		void SetUserConfig(AUPUserConfig a_newConfig);
		AUPAppointmentPatternCollection AppointmentPatterns { get; set; }
		AUPAppointmentPattern GetAppointmentPattern(ATGuid a_appointmentPatternGuid);
		/// <summary>
		/// a_order is a list of pattern Guids and a_modified a list of patterns, handed over
		/// together in one call.
		/// </summary>
		void SetAppointmentPatterns(List<ATGuid> a_order, List<AUPAppointmentPattern> a_modified);
		void AddAppointmentPattern(AUPAppointmentPattern a_pattern);
		void UpdateAppointmentPattern(AUPAppointmentPattern a_pattern);
		void DeleteAppointmentPattern(ATGuid a_appointmentPatternGuid);
		ATGuid GetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid);
		void SetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid, ATGuid a_appointmentPatternGuid);
		AUPAppointment GetCurrentAppointment();
		AUPAppointmentCollection GetAppointments();
		AUPAppointment GetAppointment(ATGuid a_appointmentGuid);
		/// <summary>
		/// The a_autoDelete flag is on every add method of both remote contracts, but not on
		/// IAUPUserPresence.
		/// </summary>
		ATGuid AddAppointment(AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		ATGuid AddAppointment(ATGuid a_appointmentPatternGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		ATGuid AddWellknownAppointment(ATGuid a_appointmentStatusGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		void UpdateAppointment(AUPAppointment a_appointment);
		void UpdateAppointments(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate);
		void DeleteAppointment(ATGuid a_appointmentGuid);
		void DeleteAllAppointments();
		void DeleteCurrentAppointments(AUPAddAppointmentFlags a_flags);
		AUPAppointmentData GetCurrentAppointmentData(string a_identifier);
		void SetCurrentAppointmentData(AUPAppointmentData a_data);
		AUPAppointmentInfo GetCurrentAppointmentInfo(string a_language);
		AUPAppointmentInfo GetNextAppointmentInfo(string a_language);
		AUPAppointmentInfo GetAppointmentInfo(DateTime a_dateTime, string a_language);
		/// <summary>
		/// Returns void here, while IAUPUserPresence.AddAutoSignedOff returns an ATGuid;
		/// RemoveAutoSignedOff takes a_doSignOff and returns a bool.
		/// </summary>
		void AddAutoSignedOff();
		bool RemoveAutoSignedOff(bool a_doSignOff);
		string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue, bool a_forceModify);
		void UpdateAppointments2(CalendarAppointmentListData a_calendarAppointmentListData);
	}

	/// <summary>The contract of a service that works on the presence of users it names in each call.</summary>
	public interface IAUPUserServiceContract
	{
		/// <summary>
		/// Each method takes the user first. There is no Attach, Detach or callback, no
		/// SetUserConfig, no pattern writes, no auto sign-off and no ExchangePresenceInfo.
		/// </summary>
		AUPSystemCaps GetSystemCaps(ATGuid a_user);
		AUPUserCaps GetUserCaps(ATGuid a_user);
		Task<AUPUserCaps> GetUserCapsAsync(ATGuid a_user);
		AUPUserConfig GetUserConfig(ATGuid a_user);
		AUPAppointmentPatternCollection GetAppointmentPatterns(ATGuid a_user);
		AUPAppointmentPattern GetAppointmentPattern(ATGuid a_user, ATGuid a_appointmentPatternGuid);
		ATGuid GetDefaultAppointmentPattern(ATGuid a_user, ATGuid a_appointmentStatusGuid);
		AUPAppointment GetCurrentAppointment(ATGuid a_user);
		AUPAppointmentCollection GetAppointments(ATGuid a_user);
		AUPAppointment GetAppointment(ATGuid a_user, ATGuid a_appointmentGuid);
		ATGuid AddAppointment(ATGuid a_user, AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		ATGuid AddAppointment(ATGuid a_user, ATGuid a_appointmentPatternGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		ATGuid AddWellknownAppointment(ATGuid a_user, ATGuid a_appointmentStatusGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete);
		void UpdateAppointment(ATGuid a_user, AUPAppointment a_appointment);
		void UpdateAppointments(ATGuid a_user, List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate);
		void DeleteAppointment(ATGuid a_user, ATGuid a_appointmentGuid);
		void DeleteAllAppointments(ATGuid a_user);
		void DeleteCurrentAppointments(ATGuid a_user, AUPAddAppointmentFlags a_flags);
		AUPAppointmentData GetCurrentAppointmentData(ATGuid a_user, string a_identifier);
		void SetCurrentAppointmentData(ATGuid a_user, AUPAppointmentData a_data);
		AUPAppointmentInfo GetCurrentAppointmentInfo(ATGuid a_user, string a_language);
		AUPAppointmentInfo GetNextAppointmentInfo(ATGuid a_user, string a_language);
		AUPAppointmentInfo GetAppointmentInfo(ATGuid a_user, DateTime a_dateTime, string a_language);
		/// <summary>
		/// Takes the same list data as the client form, for the named user.
		/// </summary>
		void UpdateAppointments2(ATGuid a_user, CalendarAppointmentListData a_calendarAppointmentListData);
	}
}
