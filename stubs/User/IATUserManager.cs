// Stand-in for the host platform's user, branch and workstation manager contracts (CALBEREL.Atlas.User).
using System;
using System.Collections;
using System.Collections.Generic;
using CALBEREL.Atlas.Template;
using UserFilter = CALBEREL.Atlas.User.ATUserServices.ATUserServices.User.Filter;

namespace CALBEREL.Atlas.User
{
    public interface IATUserManager
    {
        /// <summary>The user's record; throws ATUserExceptionUserNotFound for an unknown user.</summary>
        ATUserSerial UserGet(ATGuid a_userGuid, ATUserIncludeFlag a_include = ATUserIncludeFlag.None, bool a_flag = false,
            ATUserIncludeFlag a_include2 = ATUserIncludeFlag.None);

        bool UserExists(ATGuid a_userGuid);
        bool IsAdmin(ATGuid a_userGuid);
        bool IsNormalUserCreated(ATGuid a_userGuid);
        ATAdminRoleEnum AdminGetRoles(ATGuid a_adminGuid);
        string ConfigGroupGetPath(ATGuid a_configGroupGuid);
        List<ATGuid> UserGetByConfigGroup(ATGuidCollection a_configGroups);
        void UserGetByEmail(ATStringCollection a_emails, ref HashSet<ATGuid> a_userGuids);

        /// <summary>ArrayList of ATUserSerial.</summary>
        ArrayList UserGetAll3(string a_container, UserFilter a_filter, string a_value);

        /// <summary>What the user has set for the contact, every relationship entry between them, and an unused third part.</summary>
        (ATUserRelationshipType, List<ATUserRelationshipType>, object) RelationshipUserGetContactV6(ATGuid a_userGuid, ATUri a_contact);

        event EventHandler<ATOnUserTemplateChangedEventArgs> OnUserTemplateChanged;
    }

    public interface IATBranchManager
    {
        event EventHandler<ATOnTemplateChangedEventArgs> OnTemplateChanged;
    }

    public interface IATWorkstationManager
    {
        HashSet<string> GetFunctionsForUser(ATGuid a_userGuid);
    }
}
