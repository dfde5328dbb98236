// Stand-in for the host platform's workstation manager (CALBEREL.Atlas.User): a user's functions (e.g. "Presence")
// are the ones the user manager keeps for them (ATUserManager.UserAdd / UserSetFunctions).
using System.Collections.Generic;

namespace CALBEREL.Atlas.User
{
    public class ATWorkstationManager : IATWorkstationManager
    {
        private readonly ATUserManager m_userManager;

        public ATWorkstationManager(ATUserManager a_userManager)
        {
            m_userManager = a_userManager;
        }

        /// <summary>A copy of the user's functions; none for an unknown user.</summary>
        public HashSet<string> GetFunctionsForUser(ATGuid a_userGuid) => m_userManager.UserGetFunctions(a_userGuid);
    }
}
