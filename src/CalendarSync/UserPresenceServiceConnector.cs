using System;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// The calendar synchronization's way into the presence service of this module (IntUserPresenceServices):
    /// work runs either on behalf of one user (user context: that user's rights and licence apply) or on behalf of
    /// the system (system context), with the token pushed for the call and removed afterwards.
    /// </summary>
    internal class UserPresenceServiceConnector
    {
        protected UserPresenceServiceConnector()
        {
        }

        /// <summary>Runs a_action as the user, with an access token from the host's network authentication.</summary>
        public static T ExecuteInUserContext<T>(ATGuid a_userGuid, Func<T> a_action)
        {
            IATNetAuthentication authentication = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameNetAuthentication) as IATNetAuthentication;
            if (authentication == null)
                throw new InvalidOperationException("No network authentication to act for user " + a_userGuid);

            ATSecurityAccessToken token = authentication.GetSecurityAccessTokenFromAuthorizationToken(authentication.CreateAuthorizationToken(a_userGuid));
            if (token == null)
                throw new AUPAccessDeniedException(a_userGuid.ToString());

            return Execute(token, a_action);
        }

        /// <summary>Runs a_action with the system token.</summary>
        public static T ExecuteInSystemContext<T>(Func<T> a_action)
        {
            return Execute(null, a_action);
        }

        /// <summary>The user's presence object, fetched in the system context; throws when the service has none.</summary>
        public static IAUPUserPresence LoadUserPresence(ATGuid a_userGuid, string a_userInfo)
        {
            IAUPUserPresence userPresence = ExecuteInSystemContext(() => GetUserPresenceService().GetUserPresence(a_userGuid));
            if (userPresence == null)
                throw new AUPNoObjectForThisGuidException(string.IsNullOrEmpty(a_userInfo) ? a_userGuid.ToString() : a_userInfo);
            return userPresence;
        }

        public static IAUPUserPresenceServices GetUserPresenceService()
        {
            return IntUserPresenceServices.Instance;
        }

        /// <summary>Pushes the token (null: the system token), runs the action and removes the token again.</summary>
        private static T Execute<T>(ATSecurityAccessToken a_token, Func<T> a_action)
        {
            if (a_token == null)
                ATAuthenticationServices.PushSystemToken();
            else
                ATAuthenticationServices.PushAuthenticationToken(a_token);
            try
            {
                return a_action();
            }
            finally
            {
                ATAuthenticationServices.PopAuthenticationToken();
            }
        }
    }
}
