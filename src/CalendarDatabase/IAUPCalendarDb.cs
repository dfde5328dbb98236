using System;
using System.Collections.Generic;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// The calendar database for callers in the server (GetObject "AUPCalendarDb"). Definitions are the stored
    /// appointments with their recurrence; GetAppointmentsForUser splits them into single occurrences.
    /// </summary>
    public interface IAUPCalendarDb
    {
        (CalendarSyncResult_t Result, string NewDefinitionKey) AddOrUpdateAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment);
        CalendarSyncResult_t DeleteAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment);
        CalendarSyncResult_t DeleteAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey);
        CalendarSourceAppointment GetAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey);
        List<CalendarSourceAppointment> GetAppointmentDefinitionsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_includeMembers);
        List<CalendarSourceAppointment> GetAppointmentsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_convertToUtc, bool a_includeMembers, int a_maxSplitCount);
    }

    /// <summary>The calendar database for a connected client, which may only work on its own calendar.</summary>
    public interface IAUPCalendarDbClientContract
    {
        List<CalendarSourceAppointment> GetAppointmentsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_convertToUtc, bool a_includeMembers, int a_maxSplitCount);
        List<CalendarSourceAppointment> GetAppointmentDefinitionsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_includeMembers);
        /// <summary>Returns the key of the stored definition.</summary>
        string AddOrUpdateAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment);
        bool DeleteAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey);
        bool DeleteAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment);
    }

    /// <summary>What the calendar database tells a connected client (nothing so far).</summary>
    public interface IAUPCalendarDbClientCallbackContract
    {
    }
}
