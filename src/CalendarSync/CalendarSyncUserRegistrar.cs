using System;
using System.Threading.Tasks;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>Registers the users whose calendars are synchronized by the server.</summary>
    internal static class CalendarSyncUserRegistrar
    {
        /// <summary>
        /// On a background task, in the system context, calls a_callback for every user with server-side calendar
        /// synchronization. A failure for one user is logged and the others are still registered.
        /// </summary>
        public static void StartRegisterCalendarSyncUsers(RegisterUserCallback a_callback)
        {
            Task.Run(() =>
            {
                AuthenticationCallContext.DeleteContext();
                try
                {
                    ATGuidCollection users = UserPresenceServiceConnector.ExecuteInSystemContext(() => IntUserPresenceServices.Instance.GetUsersWithCalendarSync());
                    if (users == null)
                    {
                        Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncUserRegistrar), "Presence service not initialised, no users registered");
                        return;
                    }

                    foreach (ATGuid userGuid in users)
                    {
                        try
                        {
                            if (!a_callback(userGuid))
                                Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncUserRegistrar), "Not registered: " + CalendarSyncUserLookup.Instance.GetUserInfo(userGuid));
                        }
                        catch (Exception ex)
                        {
                            Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncUserRegistrar), ex);
                        }
                    }
                    Log.CalendarSync.LOG_INFO(nameof(CalendarSyncUserRegistrar), users.Count + " users registered for calendar synchronization");
                }
                catch (Exception ex)
                {
                    Log.CalendarSync.LOG_ERROR(nameof(CalendarSyncUserRegistrar), ex);
                }
            });
        }
    }
}
