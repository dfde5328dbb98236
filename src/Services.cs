/*
 * Provides static helpers that resolve the calling user's id and decide whether, and as whom, to
 * impersonate by pushing an authentication token. It also lazily fetches manager objects from the
 * loader. For the impersonation helpers, true does not always mean a token was pushed: both return
 * true with no push when there is no client identity. The manager getters cache the first non-null
 * lookup in static fields without locking, so concurrent first calls may each perform the lookup.
 */
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Template;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.UMS;




namespace CALBEREL.Atlas.UserPresence
{
    internal class Services
    {
        #region Impersonation Helpers
        /// <summary>
        /// Returns the caller's user id, or a_default when there is no client identity or the
        /// caller is one of the two system accounts.
        /// </summary>
        internal static ATGuid GetCurrentUserGuid(ATGuid a_default)
        {
            ATClientIdentity clientIdentity = ATAuthenticationServices.ClientIdentity;
            if (clientIdentity != null)
            {
                if ((clientIdentity.UserGuid == ATServices.UserXSSystemGuid) ||
                    (clientIdentity.UserGuid == ATServices.UserXSExternalSystemAccessGuid))
                {
                    return a_default;
                }
                else
                {
                    return clientIdentity.UserGuid;
                }
            }
            return a_default;
        }
        
        /// <summary>
        /// Returns false without side effects if the owner is empty or a system account, or if the
        /// caller already is the owner or a system account. With no identity, it returns true and
        /// pushes nothing. Otherwise it pushes a token for the owner and returns true. For example,
        /// owner A with caller B pushes a token for A.
        /// </summary>
        internal static bool AutoImpersonateForFreeAccess(ATGuid a_ownerGuid)
        {
            if ((a_ownerGuid.IsEmptyGuid) ||
                (a_ownerGuid == ATServices.UserXSSystemGuid) ||
                (a_ownerGuid == ATServices.UserXSExternalSystemAccessGuid))
            {
                return false;
            }

            ATClientIdentity clientIdentity = ATAuthenticationServices.ClientIdentity;
            if (clientIdentity == null)
            {
                return true;
            }

            if ((clientIdentity.UserGuid == a_ownerGuid) ||
                (clientIdentity.UserGuid == ATServices.UserXSSystemGuid) ||
                (clientIdentity.UserGuid == ATServices.UserXSExternalSystemAccessGuid))
            {
                return false;
            }

            // The authentication object is fetched from the loader on every call, not cached like
            // the managers below.
            IATNetAuthentication auth = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameNetAuthentication) as IATNetAuthentication;
            string token = auth.CreateAuthorizationToken(a_ownerGuid);
            ATSecurityAccessToken at = auth.GetSecurityAccessTokenFromAuthorizationToken(token);
            ATAuthenticationServices.PushAuthenticationToken(at);

            return true;
        }

        /// <summary>
        /// Impersonates the creator rather than the owner. It returns false when either id is
        /// empty, the two ids are equal, either is a system account, or the caller already is the
        /// creator. Unlike the free-access helper, a caller who is the owner is still switched:
        /// owner A, creator B and caller A pushes a token for B.
        /// </summary>
        internal static bool AutoImpersonateForSafeAccess(ATGuid a_ownerGuid, ATGuid a_creatorGuid)
        {
            if ((a_ownerGuid.IsEmptyGuid) ||
                (a_creatorGuid.IsEmptyGuid) ||
                (a_ownerGuid == a_creatorGuid))
            {
                return false;
            }

            if ((a_ownerGuid == ATServices.UserXSSystemGuid) ||
                (a_ownerGuid == ATServices.UserXSExternalSystemAccessGuid) ||
                (a_creatorGuid == ATServices.UserXSSystemGuid) ||
                (a_creatorGuid == ATServices.UserXSExternalSystemAccessGuid))
            {
                return false;
            }

            ATClientIdentity clientIdentity = ATAuthenticationServices.ClientIdentity;
            if (clientIdentity == null)
            {
                return true;
            }

            if (clientIdentity.UserGuid == a_creatorGuid)
            {
                return false;
            }

            IATNetAuthentication auth = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameNetAuthentication) as IATNetAuthentication;
            string token = auth.CreateAuthorizationToken(a_creatorGuid);
            ATSecurityAccessToken at = auth.GetSecurityAccessTokenFromAuthorizationToken(token);
            ATAuthenticationServices.PushAuthenticationToken(at);

            return true;
        }

        internal static bool IsSystemContext
        {
            get
            {
                // ClientIdentity is dereferenced without a null check, so this property requires
                // an identity to be present, whereas the helpers above accept a missing one.
                ATGuid callerGuid = ATAuthenticationServices.ClientIdentity.UserGuid;
                return (callerGuid == ATServices.UserXSSystemGuid) || (callerGuid == ATServices.UserXSExternalSystemAccessGuid);
            }
        }
        #endregion

        #region Services
        /// <summary>
        /// A lookup that returns null or an object of the wrong type is not cached, so it is
        /// retried on the next access.
        /// </summary>
        public static IATWorkstationManager WorkstationManager
        {
            get
            {
                if (m_workstationManager == null)
                {
                    m_workstationManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameWorkstationManager) as IATWorkstationManager;
                }
                return m_workstationManager;
            }
        }

        public static IATCCSrvManager ClientConfigSrvManager
        {
            get
            {
                if (m_clientConfigSrvManager == null)
                {
                    // Uses literal module and object names instead of the loader's named
                    // constants.
                    m_clientConfigSrvManager = ATLoaderServices.GetObject("ClientConfig", "ClientConfig.Manager") as IATCCSrvManager;
                }
                return m_clientConfigSrvManager;
            }
        }

        public static IATTemplateManager TemplateManager
        {
            get
            {
                if (m_templateManager == null)
                {
                    m_templateManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTemplateManager) as IATTemplateManager;
                }
                return m_templateManager;
            }
        }

        public static IATBranchManager BranchManager
        {
            get
            {
                if (m_branchManager == null)
                {
                    // Looked up under the same object name as UserManager, then cast to the branch
                    // interface.
                    m_branchManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATBranchManager;
                }
                return m_branchManager;
            }
        }

        public static IATUserManager UserManager
        {
            get
            {
                if (m_userManager == null)
                {
                    m_userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                }
                return m_userManager;
            }
        }

        public static IATUserLanguageManager UserLanguageManager
        {
            get
            {
                if (m_usrLangManager == null)
                {
                    m_usrLangManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager) as IATUserLanguageManager;
                }
                return m_usrLangManager;
            }
        }

        public static IUMSManagerConfig UMSManager
        {
            get
            {
                if (m_umsManager == null)
                {
                    // Like ClientConfigSrvManager, this is resolved from literal module and object
                    // names.
                    m_umsManager = ATLoaderServices.GetObject("UMSModule", "UMS.UMSManagerServer") as IUMSManagerConfig;
                }
                return m_umsManager;
            }
        }
        #endregion

        #region Variables
            /// <summary>
            /// These are process-wide caches filled on first successful access and never cleared.
            /// </summary>
            private static IATWorkstationManager m_workstationManager;
            private static IATCCSrvManager m_clientConfigSrvManager;
            private static IATTemplateManager m_templateManager;
            private static IATBranchManager m_branchManager;
            private static IATUserManager m_userManager;
            private static IATUserLanguageManager m_usrLangManager;
            private static IUMSManagerConfig m_umsManager;
        #endregion

    }
}
