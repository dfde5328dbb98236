// Stand-in for the host platform's user manager (CALBEREL.Atlas.User), which is also its branch manager: users,
// admin accounts and config groups (branches) kept in memory. The host adds them through the methods below; the
// manager raises OnUserTemplateChanged and OnTemplateChanged (the latter for the template manager) with itself as
// sender.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Template;
using UserFilter = CALBEREL.Atlas.User.ATUserServices.ATUserServices.User.Filter;

namespace CALBEREL.Atlas.User
{
    /// <summary>
    /// Keeps users and config groups in two dictionaries under one lock, which every data method
    /// takes; the two Raise methods do not take it, and UserMove raises its event only after
    /// leaving it, so handlers run synchronously on the caller's thread with this manager as
    /// sender. Config groups form a tree through each group's Parent GUID, with the empty GUID at
    /// the top, and ConfigGroupGetPath, ConfigGroupGetParent and ConfigGroupGetChildren walk that
    /// tree. Lookups through GetEntry, and UserRemove, throw ATUserExceptionUserNotFound for an
    /// unknown user. IsAdmin, AdminGetRoles, UserGetConfigGroup and UserGetFunctions instead give
    /// false, no roles, null or an empty set. Updates store the ATUserSerial returned by With back
    /// into the entry.
    /// </summary>
    public class ATUserManager : IATUserManager, IATBranchManager
    {
        private class UserEntry
        {
            public ATUserSerial Serial;
            public bool IsAdmin;
            public ATAdminRoleEnum AdminRoles;
            public HashSet<string> Functions;
            public readonly Dictionary<ATGuid, ATUserRelationshipType> Contacts = new Dictionary<ATGuid, ATUserRelationshipType>();
        }

        private class ConfigGroup
        {
            public string Name;
            public ATGuid Parent;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<ATGuid, UserEntry> m_users = new Dictionary<ATGuid, UserEntry>();
        private readonly Dictionary<ATGuid, ConfigGroup> m_configGroups = new Dictionary<ATGuid, ConfigGroup>();

        public event EventHandler<ATOnUserTemplateChangedEventArgs> OnUserTemplateChanged;
        public event EventHandler<ATOnTemplateChangedEventArgs> OnTemplateChanged;

        #region Host setup

        /// <summary>Adds a config group (branch) below a_parentGuid (empty: at the top).</summary>
        public ATGuid ConfigGroupAdd(string a_name, ATGuid a_parentGuid = default)
        {
            lock (m_lock)
            {
                if (!a_parentGuid.IsEmptyGuid && !m_configGroups.ContainsKey(a_parentGuid))
                    throw new ArgumentException($"Config group {a_parentGuid} not found.", nameof(a_parentGuid));
                ATGuid guid = ATGuid.NewGuid();
                m_configGroups.Add(guid, new ConfigGroup { Name = a_name, Parent = a_parentGuid });
                return guid;
            }
        }

        /// <summary>
        /// Adds a user in a config group (empty: in none) with the functions (e.g. "Presence") the workstation manager
        /// reports for them. With a_isAdmin the account is an admin with a_adminRoles instead of a normal user.
        /// </summary>
        public ATGuid UserAdd(string a_firstName, string a_lastName, string a_accountName, string a_email = null,
            ATGuid a_configGroupGuid = default, string a_homePhoneNumber = null, string a_mobileTelephoneNumber = null,
            IEnumerable<string> a_functions = null, bool a_isAdmin = false, ATAdminRoleEnum a_adminRoles = default,
            string a_windowsSid = null)
        {
            lock (m_lock)
            {
                CheckConfigGroup(a_configGroupGuid);
                ATGuid guid = ATGuid.NewGuid();
                m_users.Add(guid, new UserEntry
                {
                    Serial = new ATUserSerial(guid, a_configGroupGuid, ATGuid.NewGuid(), a_firstName, a_lastName, a_accountName,
                        a_email, a_homePhoneNumber, a_mobileTelephoneNumber, a_windowsSid),
                    IsAdmin = a_isAdmin,
                    AdminRoles = a_isAdmin ? a_adminRoles : default,
                    Functions = new HashSet<string>(a_functions ?? Enumerable.Empty<string>()),
                });
                return guid;
            }
        }

        /// <summary>Changes a user's data; a null argument keeps the value.</summary>
        public void UserUpdate(ATGuid a_userGuid, string a_firstName = null, string a_lastName = null, string a_email = null,
            string a_homePhoneNumber = null, string a_mobileTelephoneNumber = null)
        {
            lock (m_lock)
            {
                UserEntry entry = GetEntry(a_userGuid);
                entry.Serial = entry.Serial.With(a_firstName: a_firstName, a_lastName: a_lastName, a_email: a_email,
                    a_homePhoneNumber: a_homePhoneNumber, a_mobileTelephoneNumber: a_mobileTelephoneNumber);
            }
        }

        public void UserSetFunctions(ATGuid a_userGuid, IEnumerable<string> a_functions)
        {
            lock (m_lock)
            {
                GetEntry(a_userGuid).Functions = new HashSet<string>(a_functions ?? Enumerable.Empty<string>());
            }
        }

        public void UserRemove(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                if (!m_users.Remove(a_userGuid))
                    throw new ATUserExceptionUserNotFound(a_userGuid);
            }
        }

        /// <summary>Moves a user to another config group and raises OnUserTemplateChanged (UserMoved).</summary>
        public void UserMove(ATGuid a_userGuid, ATGuid a_configGroupGuid)
        {
            lock (m_lock)
            {
                CheckConfigGroup(a_configGroupGuid);
                UserEntry entry = GetEntry(a_userGuid);
                entry.Serial = entry.Serial.With(a_parentObjectGuid: a_configGroupGuid);
            }
            RaiseUserTemplateChanged(new ATOnUserTemplateChangedEventArgs(a_userGuid, ATOnUserTemplateChangedEventArgs.EnAction.UserMoved));
        }

        /// <summary>The user hides (blocks) the contact, or undoes that.</summary>
        public void RelationshipUserSetContactHidden(ATGuid a_userGuid, ATGuid a_contactGuid, bool a_hidden)
        {
            lock (m_lock)
            {
                UserEntry entry = GetEntry(a_userGuid);
                if (a_hidden)
                    entry.Contacts[a_contactGuid] = ATUserRelationshipType.Hidden;
                else
                    entry.Contacts.Remove(a_contactGuid);
            }
        }

        #endregion

        #region IATUserManager

        public ATUserSerial UserGet(ATGuid a_userGuid, ATUserIncludeFlag a_include = ATUserIncludeFlag.None, bool a_flag = false,
            ATUserIncludeFlag a_include2 = ATUserIncludeFlag.None)
        {
            lock (m_lock)
            {
                return GetEntry(a_userGuid).Serial;
            }
        }

        public bool UserExists(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                return m_users.ContainsKey(a_userGuid);
            }
        }

        public bool IsAdmin(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                return m_users.TryGetValue(a_userGuid, out UserEntry entry) && entry.IsAdmin;
            }
        }

        public bool IsNormalUserCreated(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                return m_users.TryGetValue(a_userGuid, out UserEntry entry) && !entry.IsAdmin;
            }
        }

        /// <summary>An admin's roles; no roles for anyone else.</summary>
        public ATAdminRoleEnum AdminGetRoles(ATGuid a_adminGuid)
        {
            lock (m_lock)
            {
                return m_users.TryGetValue(a_adminGuid, out UserEntry entry) ? entry.AdminRoles : default;
            }
        }

        /// <summary>The names from the top group down to this one, joined by " > "; empty for no group.</summary>
        public string ConfigGroupGetPath(ATGuid a_configGroupGuid)
        {
            lock (m_lock)
            {
                CheckConfigGroup(a_configGroupGuid);
                var names = new List<string>();
                for (ATGuid guid = a_configGroupGuid; !guid.IsEmptyGuid; guid = m_configGroups[guid].Parent)
                    names.Insert(0, m_configGroups[guid].Name);
                return string.Join(" > ", names);
            }
        }

        /// <summary>The users directly in any of the groups.</summary>
        public List<ATGuid> UserGetByConfigGroup(ATGuidCollection a_configGroups)
        {
            lock (m_lock)
            {
                if (a_configGroups == null)
                    return new List<ATGuid>();
                return m_users.Values.Where(u => a_configGroups.Contains(u.Serial.ParentObjectGuid)).Select(u => u.Serial.ObjectGuid).ToList();
            }
        }

        /// <summary>Adds the users whose e-mail address is one of a_emails (any case) to a_userGuids.</summary>
        public void UserGetByEmail(ATStringCollection a_emails, ref HashSet<ATGuid> a_userGuids)
        {
            a_userGuids ??= new HashSet<ATGuid>();
            if (a_emails == null)
                return;
            lock (m_lock)
            {
                foreach (UserEntry entry in m_users.Values)
                {
                    string email = entry.Serial.Email.Trim();
                    if (email.Length > 0 && a_emails.Any(e => string.Equals(e?.Trim(), email, StringComparison.OrdinalIgnoreCase)))
                        a_userGuids.Add(entry.Serial.ObjectGuid);
                }
            }
        }

        /// <summary>The users of a config group (a_container, empty: of all) that match the filter.</summary>
        public ArrayList UserGetAll3(string a_container, UserFilter a_filter, string a_value)
        {
            ATGuid container = new ATGuid(a_container);
            string value = a_value ?? string.Empty;
            var list = new ArrayList();
            lock (m_lock)
            {
                foreach (UserEntry entry in m_users.Values)
                {
                    ATUserSerial user = entry.Serial;
                    if (!container.IsEmptyGuid && user.ParentObjectGuid != container)
                        continue;
                    bool match = a_filter switch
                    {
                        UserFilter.Name => new[] { user.FirstName, user.LastName, ATUserCltServices.BuildUserName(user.FirstName, user.LastName), user.AccountName }
                            .Any(n => n.Contains(value, StringComparison.OrdinalIgnoreCase)),
                        _ => throw new ArgumentOutOfRangeException(nameof(a_filter)),
                    };
                    if (match)
                        list.Add(user);
                }
            }
            return list;
        }

        /// <summary>a_contact.Uri holds the contact's GUID.</summary>
        public (ATUserRelationshipType, List<ATUserRelationshipType>, object) RelationshipUserGetContactV6(ATGuid a_userGuid, ATUri a_contact)
        {
            ATGuid contactGuid = new ATGuid(a_contact.Uri);
            lock (m_lock)
            {
                var relationships = new List<ATUserRelationshipType>();
                if (GetEntry(a_userGuid).Contacts.TryGetValue(contactGuid, out ATUserRelationshipType type))
                {
                    relationships.Add(type);
                    return (type, relationships, null);
                }
                return (ATUserRelationshipType.Undefined, relationships, null);
            }
        }

        #endregion

        #region For the template and workstation managers

        internal bool IsConfigGroup(ATGuid a_guid)
        {
            lock (m_lock)
            {
                return m_configGroups.ContainsKey(a_guid);
            }
        }

        /// <summary>The config group the user is in, null for an unknown user.</summary>
        internal ATGuid? UserGetConfigGroup(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                return m_users.TryGetValue(a_userGuid, out UserEntry entry) ? entry.Serial.ParentObjectGuid : null;
            }
        }

        internal ATGuid ConfigGroupGetParent(ATGuid a_configGroupGuid)
        {
            lock (m_lock)
            {
                return m_configGroups.TryGetValue(a_configGroupGuid, out ConfigGroup group) ? group.Parent : ATGuid.Empty;
            }
        }

        internal List<ATGuid> ConfigGroupGetChildren(ATGuid a_configGroupGuid)
        {
            lock (m_lock)
            {
                return m_configGroups.Where(g => g.Value.Parent == a_configGroupGuid).Select(g => g.Key).ToList();
            }
        }

        internal HashSet<string> UserGetFunctions(ATGuid a_userGuid)
        {
            lock (m_lock)
            {
                return m_users.TryGetValue(a_userGuid, out UserEntry entry) ? new HashSet<string>(entry.Functions) : new HashSet<string>();
            }
        }

        internal void RaiseTemplateChanged(ATOnTemplateChangedEventArgs a_args) => OnTemplateChanged?.Invoke(this, a_args);

        internal void RaiseUserTemplateChanged(ATOnUserTemplateChangedEventArgs a_args) => OnUserTemplateChanged?.Invoke(this, a_args);

        #endregion

        private UserEntry GetEntry(ATGuid a_userGuid)
        {
            if (!m_users.TryGetValue(a_userGuid, out UserEntry entry))
                throw new ATUserExceptionUserNotFound(a_userGuid);
            return entry;
        }

        private void CheckConfigGroup(ATGuid a_configGroupGuid)
        {
            if (!a_configGroupGuid.IsEmptyGuid && !m_configGroups.ContainsKey(a_configGroupGuid))
                throw new ArgumentException($"Config group {a_configGroupGuid} not found.", nameof(a_configGroupGuid));
        }
    }
}
