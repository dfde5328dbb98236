using System;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>Describes users for the calendar synchronization's log.</summary>
    internal class CalendarSyncUserLookup
    {
        public static CalendarSyncUserLookup Instance { get; } = new CalendarSyncUserLookup();

        private CalendarSyncUserLookup()
        {
        }

        /// <summary>"First Last (account) {guid}", or only the GUID where the user manager does not know the user.</summary>
        public string GetUserInfo(ATGuid a_userGuid)
        {
            try
            {
                IATUserManager userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                ATUserSerial user = userManager?.UserGet(a_userGuid);
                if (user != null)
                    return $"{user.FirstName} {user.LastName} ({user.AccountName}) {a_userGuid}";
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_DEBUG(nameof(CalendarSyncUserLookup), ex.Message);
            }
            return a_userGuid.ToString();
        }
    }
}
