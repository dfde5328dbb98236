// Stand-in for the host platform's network authentication (CALBEREL.Atlas.Security.IATNetAuthentication): hands
// out an authorization token for a user and turns it back into that user's access token. The host registers an
// ATNetAuthentication as its loader object ATLoaderServices.ObjectNameNetAuthentication.
using System;
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.Security
{
    public interface IATNetAuthentication
    {
        string CreateAuthorizationToken(ATGuid a_userGuid);
        ATSecurityAccessToken GetSecurityAccessTokenFromAuthorizationToken(string a_token);
    }

    public class ATNetAuthentication : IATNetAuthentication
    {
        private readonly ConcurrentDictionary<string, ATGuid> m_tokens = new ConcurrentDictionary<string, ATGuid>();

        public string CreateAuthorizationToken(ATGuid a_userGuid)
        {
            string token = Guid.NewGuid().ToString("N");
            m_tokens[token] = a_userGuid;
            return token;
        }

        /// <summary>The access token of the user for whom the authorization token was made; each authorization token
        /// is used once. An unknown token gives null.</summary>
        public ATSecurityAccessToken GetSecurityAccessTokenFromAuthorizationToken(string a_token)
        {
            return a_token != null && m_tokens.TryRemove(a_token, out ATGuid userGuid)
                ? ATSecurityAccessToken.CreateUserToken(userGuid)
                : null;
        }
    }
}
