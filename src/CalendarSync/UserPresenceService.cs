using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// Service class providing static methods to communicate with the AUPserver.
    /// </summary>
    /// There exist two different type of interaction with the server:
    /// 1. A client request where the requesting client is known (and his credentials)
    ///    Then all client side interactions with the server are handled within the ExecuteInUserContext function.
    /// 2. A system request where the result is not bound to a single client, but requested for the CALBEREL system
    ///    e.g. Initial Synchronization of presences to OpenExchange at server startup
    ///    Then all interactions with the server are handled by the ExecuteInSystemContext
    internal class UserPresenceService : UserPresenceServiceConnector
    {
        /// <summary>
        /// Updates Appointments of a IAUPUserPresence object by updating only the Appointments
        /// </summary>
        /// <param name="a_userGuid"></param>
        /// <param name="a_updateAppointmentsData">
        /// The parameter contains all appointments that are either deleted like in deleted appointments and all appointments that are
        /// changed or added in C4BappointmentsChanged. 
        /// </param>
        /// <param name="a_userNameForDebugOnly">only for debug purpose put the name in here, it has no other function</param>
        public static void UpdateAppointments(ATGuid a_userGuid, UpdateAppointmentsData a_updateAppointmentsData, string a_userNameForDebugOnly)
        {
            try
            {
                UserPresence.Log.CalendarSync.LOG_DEBUG("UserPresenceService.UpdateAppointments", "Save Appointments for {0} ({1})", a_userGuid, a_userNameForDebugOnly);

                // Runs in the given user's context, unlike loading settings, which runs in the
                // system context; failures are only logged, so the caller never learns that the
                // save failed.
                UserPresenceServiceConnector.ExecuteInUserContext<object>(a_userGuid, () =>
                {
                    UserPresence.IAUPUserPresence userPresenceModifyUserAppointments = UserPresenceServiceConnector.GetUserPresenceService().GetUserPresence(a_userGuid);
                    // Only the two lists are passed through: deleted ids first, then added or
                    // updated appointments.
                    userPresenceModifyUserAppointments.UpdateAppointmentsUserPresenceOnly(a_updateAppointmentsData.DeletedAppointments, a_updateAppointmentsData.AddOrUpdatedAppointments);
                    return null;
                });

            }
            catch (Exception ex)
            {
                UserPresence.Log.CalendarSync.LOG_WARNING("UserPresenceService.UpdateAppointments", ex);
            }
        }
    }
}
