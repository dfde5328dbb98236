// Stand-in for the host platform's user data types (CALBEREL.Atlas.User): the user record the user manager hands
// out, the flags and roles around it, and the exception for an unknown user.
using System;

namespace CALBEREL.Atlas.User
{
    /// <summary>A user as the user manager stores it; changes make a new record.</summary>
    public class ATUserSerial
    {
        internal ATUserSerial(ATGuid a_objectGuid, ATGuid a_parentObjectGuid, ATGuid a_publicContainer, string a_firstName,
            string a_lastName, string a_accountName, string a_email, string a_homePhoneNumber, string a_mobileTelephoneNumber,
            string a_windowsSid)
        {
            ObjectGuid = a_objectGuid;
            ParentObjectGuid = a_parentObjectGuid;
            PublicContainer = a_publicContainer;
            FirstName = a_firstName ?? string.Empty;
            LastName = a_lastName ?? string.Empty;
            AccountName = a_accountName ?? string.Empty;
            Email = a_email ?? string.Empty;
            HomePhoneNumber = a_homePhoneNumber ?? string.Empty;
            MobileTelephoneNumber = a_mobileTelephoneNumber ?? string.Empty;
            WindowsSid = a_windowsSid ?? string.Empty;
        }

        public ATGuid ObjectGuid { get; }

        /// <summary>The config group (branch) the user is in.</summary>
        public ATGuid ParentObjectGuid { get; }

        /// <summary>The user's public container in the directory.</summary>
        public ATGuid PublicContainer { get; }

        public string FirstName { get; }
        public string LastName { get; }
        public string AccountName { get; }
        public string Email { get; }
        public string HomePhoneNumber { get; }
        public string MobileTelephoneNumber { get; }
        public string WindowsSid { get; }

        internal ATUserSerial With(ATGuid? a_parentObjectGuid = null, string a_firstName = null, string a_lastName = null,
            string a_email = null, string a_homePhoneNumber = null, string a_mobileTelephoneNumber = null)
        {
            return new ATUserSerial(ObjectGuid, a_parentObjectGuid ?? ParentObjectGuid, PublicContainer, a_firstName ?? FirstName,
                a_lastName ?? LastName, AccountName, a_email ?? Email, a_homePhoneNumber ?? HomePhoneNumber,
                a_mobileTelephoneNumber ?? MobileTelephoneNumber, WindowsSid);
        }
    }

    /// <summary>Which parts of a user record a caller asks for; the stand-in always hands out the whole record.</summary>
    [Flags]
    public enum ATUserIncludeFlag
    {
        None = 0,
        PrimaryAttributes = 1,
        Properties = 2,
        Organisation = 4,
        Functions = 8,
    }

    [Flags]
    public enum ATAdminRoleEnum
    {
        Superadmin = 1,
    }

    /// <summary>What a user has set for one of their contacts.</summary>
    public enum ATUserRelationshipType
    {
        Undefined,
        Hidden,
    }

    [Serializable]
    public class ATUserExceptionUserNotFound : Exception
    {
        public ATUserExceptionUserNotFound(ATGuid a_userGuid)
            : base($"User {a_userGuid} not found.")
        {
        }
    }

    public static class ATUserCltServices
    {
        /// <summary>"First Last", leaving out an empty part.</summary>
        public static string BuildUserName(string a_firstName, string a_lastName)
        {
            return $"{a_firstName?.Trim()} {a_lastName?.Trim()}".Trim();
        }
    }
}
