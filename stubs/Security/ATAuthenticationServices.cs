// Stand-in for the host platform's authentication (CALBEREL.Atlas.Security): each thread has a stack of access
// tokens, and the token on top says on whose behalf the thread runs. As the host's call context does, the stack is
// handed on to the threads and tasks that a thread starts (which is why the module's worker threads delete their
// context first). The host's own calls run with the system token.
using System;
using System.Threading;

namespace CALBEREL.Atlas.Security
{
    public static class ATAuthenticationServices
    {
        private sealed class Entry
        {
            public readonly ATSecurityAccessToken Token;
            public readonly Entry Below;

            public Entry(ATSecurityAccessToken a_token, Entry a_below)
            {
                Token = a_token;
                Below = a_below;
            }
        }

        private static readonly AsyncLocal<Entry> s_top = new AsyncLocal<Entry>();

        /// <summary>The token on top of the stack; null where none was pushed.</summary>
        public static ATSecurityAccessToken SecurityAccessToken => s_top.Value?.Token;

        /// <summary>The identity of the token on top of the stack; null where none was pushed.</summary>
        public static ATClientIdentity ClientIdentity => SecurityAccessToken?.Identity;

        public static void PushSystemToken() => PushAuthenticationToken(ATSecurityAccessToken.SystemToken);

        public static void PushAuthenticationToken(ATSecurityAccessToken a_token)
        {
            s_top.Value = new Entry(a_token, s_top.Value);
        }

        /// <summary>Removes the token on top of the stack; on an empty stack nothing happens.</summary>
        public static void PopAuthenticationToken()
        {
            s_top.Value = s_top.Value?.Below;
        }

        internal static void Clear()
        {
            s_top.Value = null;
        }
    }

    public static class AuthenticationCallContext
    {
        /// <summary>Empties the current thread's token stack, so it runs on behalf of no one.</summary>
        public static void DeleteContext() => ATAuthenticationServices.Clear();
    }

    /// <summary>Who a client or thread is.</summary>
    [Serializable]
    public class ATClientIdentity
    {
        internal static readonly ATClientIdentity Anonymous = new ATClientIdentity(ATGuid.Empty, null, false);

        internal ATClientIdentity(ATGuid a_userGuid, string a_fullname, bool a_isAuthenticated)
        {
            UserGuid = a_userGuid;
            Fullname = a_fullname;
            IsAuthenticated = a_isAuthenticated;
        }

        public ATGuid UserGuid { get; }
        public string Fullname { get; }
        public bool IsAuthenticated { get; }
    }

    /// <summary>An access token: the identity that a thread runs as, and whether it is the host's system token.</summary>
    [Serializable]
    public class ATSecurityAccessToken
    {
        internal static readonly ATSecurityAccessToken SystemToken =
            new ATSecurityAccessToken(new ATClientIdentity(ATServices.UserXSSystemGuid, "System", true), true);

        private ATSecurityAccessToken(ATClientIdentity a_identity, bool a_isSystem)
        {
            Identity = a_identity;
            IsSystem = a_isSystem;
        }

        /// <summary>Host setup: the token of a signed-in user, e.g. to push it or to connect a client with it.</summary>
        public static ATSecurityAccessToken CreateUserToken(ATGuid a_userGuid, string a_fullname = null)
        {
            return new ATSecurityAccessToken(new ATClientIdentity(a_userGuid, a_fullname, true), false);
        }

        public ATClientIdentity Identity { get; }
        public bool IsSystem { get; }
    }
}
