// Stand-in for the host platform's directory (CALBEREL.Atlas.Directory): a secured directory object keeps the
// fields marked with ATDirectoryClassMember in the host database (tables ATDirectoryObject and ATDirectoryAttribute,
// through ATDataServices.GetDBConnection("Main")), keyed by its directory class and object GUID. A value is kept as
// text: its invariant ToString(), read back by the field type's Parse(string) or string constructor.
// Rights: the system token and the object's owner hold every right; other users hold the rights granted to them
// (GrantRight) on the object, on its role parent or on the role owner that the check names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.Directory
{
    [Serializable]
    public abstract class ATDirectoryClassSecured
    {
        private const string CreateTables =
            "CREATE TABLE IF NOT EXISTS ATDirectoryObject (ClassName NVARCHAR(255) NOT NULL, ObjectGuid NVARCHAR(36) NOT NULL, " +
            "Owner NVARCHAR(36) NULL, Version INT NOT NULL, PRIMARY KEY (ClassName, ObjectGuid)); " +
            "CREATE TABLE IF NOT EXISTS ATDirectoryAttribute (ClassName NVARCHAR(255) NOT NULL, ObjectGuid NVARCHAR(36) NOT NULL, " +
            "Name NVARCHAR(255) NOT NULL, Value NVARCHAR(MAX) NULL, PRIMARY KEY (ClassName, ObjectGuid, Name))";

        private static readonly object s_storeLock = new object();
        private static readonly ConcurrentDictionary<(ATGuid, ATGuid, string), bool> s_grants = new ConcurrentDictionary<(ATGuid, ATGuid, string), bool>();

        private ATGuid m_owner;
        private ATGuid m_objectGuid;
        private int m_version;

        /// <summary>Host setup: grants a user a right on a directory object, or on a container (a role owner or role
        /// parent) for every object below it.</summary>
        public static void GrantRight(ATGuid a_objectGuid, ATGuid a_userGuid, string a_right)
        {
            s_grants[(a_objectGuid, a_userGuid, a_right)] = true;
        }

        /// <summary>Setting the owner needs the system token.</summary>
        public ATGuid Owner
        {
            get => m_owner;
            set
            {
                if (ATAuthenticationServices.SecurityAccessToken?.IsSystem != true)
                    throw new UnauthorizedAccessException("Only the system may set the owner of a directory object.");
                m_owner = value;
            }
        }

        /// <summary>The container whose rights apply to this object.</summary>
        public virtual ATGuid GetRoleParentGuid() => ATGuid.Empty;

        /// <summary>Whether the current identity holds the right on this object.</summary>
        public bool HasAccess(string a_right, ATGuid a_roleOwnerGuid, bool a_throwIfDenied)
        {
            ATSecurityAccessToken token = ATAuthenticationServices.SecurityAccessToken;
            bool granted = token != null && (token.IsSystem || token.Identity.UserGuid == m_owner ||
                IsGranted(m_objectGuid, token.Identity.UserGuid, a_right) ||
                IsGranted(a_roleOwnerGuid, token.Identity.UserGuid, a_right) ||
                IsGranted(GetRoleParentGuid(), token.Identity.UserGuid, a_right));
            if (!granted && a_throwIfDenied)
                throw new UnauthorizedAccessException($"Access denied: right '{a_right}'.");
            return granted;
        }

        private static bool IsGranted(ATGuid a_objectGuid, ATGuid a_userGuid, string a_right) => s_grants.ContainsKey((a_objectGuid, a_userGuid, a_right));

        /// <summary>Loads the stored object of that GUID into this instance; where none is stored yet, the members keep their values.</summary>
        public void Read(ATGuid a_objectGuid)
        {
            lock (s_storeLock)
            {
                using (SqlConnection connection = Open())
                {
                    m_objectGuid = a_objectGuid;
                    m_version = 0;
                    using (SqlCommand command = Command(connection, null, "SELECT Owner, Version FROM ATDirectoryObject WHERE ClassName = @class AND ObjectGuid = @guid"))
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                    {
                        if (!reader.Read())
                            return;
                        m_owner = new ATGuid(reader.IsDBNull(0) ? null : reader.GetString(0));
                        m_version = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
                    }

                    Dictionary<string, FieldInfo> members = Members();
                    using (SqlCommand command = Command(connection, null, "SELECT Name, Value FROM ATDirectoryAttribute WHERE ClassName = @class AND ObjectGuid = @guid"))
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                    {
                        while (reader.Read())
                        {
                            if (members.TryGetValue(reader.GetString(0), out FieldInfo field))
                                field.SetValue(this, FromText(reader.IsDBNull(1) ? null : reader.GetString(1), field.FieldType));
                        }
                    }
                }
            }
        }

        /// <summary>Stores the owner and members for the GUID last read. With a_checkModified, a store that another
        /// writer changed since this instance read or stored it is refused with ATDirectoryModifiedException.</summary>
        public void Modify(bool a_checkModified)
        {
            if (m_objectGuid.IsEmptyGuid)
                throw new InvalidOperationException("The directory object was not read.");
            lock (s_storeLock)
            {
                using (SqlConnection connection = Open())
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    int stored;
                    using (SqlCommand command = Command(connection, transaction, "SELECT Version FROM ATDirectoryObject WHERE ClassName = @class AND ObjectGuid = @guid"))
                        stored = Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                    if (a_checkModified && stored != m_version)
                        throw new ATDirectoryModifiedException($"The directory object {m_objectGuid} was modified by another writer.");

                    using (SqlCommand command = Command(connection, transaction,
                        "INSERT OR REPLACE INTO ATDirectoryObject (ClassName, ObjectGuid, Owner, Version) VALUES (@class, @guid, @owner, @version)"))
                    {
                        command.Parameters.AddWithValue("@owner", m_owner.ToString());
                        command.Parameters.AddWithValue("@version", stored + 1);
                        command.ExecuteNonQuery();
                    }
                    foreach (KeyValuePair<string, FieldInfo> member in Members())
                    {
                        using (SqlCommand command = Command(connection, transaction,
                            "INSERT OR REPLACE INTO ATDirectoryAttribute (ClassName, ObjectGuid, Name, Value) VALUES (@class, @guid, @name, @value)"))
                        {
                            command.Parameters.AddWithValue("@name", member.Key);
                            command.Parameters.AddWithValue("@value", (object)ToText(member.Value.GetValue(this)) ?? DBNull.Value);
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                    m_version = stored + 1;
                }
            }
        }

        private string ClassName => GetType().GetCustomAttribute<ATDirectoryClassAttribute>()?.ClassName ?? GetType().FullName;

        /// <summary>The fields marked with ATDirectoryClassMember, by attribute name.</summary>
        private Dictionary<string, FieldInfo> Members()
        {
            Dictionary<string, FieldInfo> members = new Dictionary<string, FieldInfo>();
            for (Type type = GetType(); type != typeof(ATDirectoryClassSecured); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ATDirectoryClassMemberAttribute member = field.GetCustomAttribute<ATDirectoryClassMemberAttribute>();
                    if (member != null)
                        members[member.AttributeName] = field;
                }
            }
            return members;
        }

        private static SqlConnection Open()
        {
            SqlConnection connection = ATDataServices.GetDBConnection("Main").SqlConnection;
            connection.Open();
            using (SqlCommand command = new SqlCommand(CreateTables, connection))
                command.ExecuteNonQuery();
            return connection;
        }

        private SqlCommand Command(SqlConnection a_connection, SqlTransaction a_transaction, string a_sql)
        {
            SqlCommand command = new SqlCommand(a_sql, a_connection) { Transaction = a_transaction };
            command.Parameters.AddWithValue("@class", ClassName);
            command.Parameters.AddWithValue("@guid", m_objectGuid.ToString());
            return command;
        }

        private static string ToText(object a_value)
        {
            return a_value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : a_value?.ToString();
        }

        private static object FromText(string a_text, Type a_type)
        {
            if (a_text == null)
                return a_type.IsValueType ? Activator.CreateInstance(a_type) : null;
            if (a_type == typeof(string))
                return a_text;
            if (a_type.IsEnum)
                return Enum.Parse(a_type, a_text);
            if (typeof(IConvertible).IsAssignableFrom(a_type))
                return Convert.ChangeType(a_text, a_type, CultureInfo.InvariantCulture);
            MethodInfo parse = a_type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            return parse != null ? parse.Invoke(null, new object[] { a_text }) : Activator.CreateInstance(a_type, a_text);
        }
    }

    /// <summary>Names the directory class of a secured directory object.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ATDirectoryClassAttribute : Attribute
    {
        public ATDirectoryClassAttribute(string a_className)
        {
            ClassName = a_className;
        }

        public string ClassName { get; }
    }

    /// <summary>Marks a field that the directory keeps, under its attribute name; the stand-in keeps values of any length.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ATDirectoryClassMemberAttribute : Attribute
    {
        public ATDirectoryClassMemberAttribute(string a_attributeName) : this(a_attributeName, -1) { }

        public ATDirectoryClassMemberAttribute(string a_attributeName, int a_maxLength)
        {
            AttributeName = a_attributeName;
        }

        public string AttributeName { get; }
    }

    /// <summary>A directory object was changed by another writer since it was read.</summary>
    public class ATDirectoryModifiedException : Exception
    {
        public ATDirectoryModifiedException(string a_message) : base(a_message) { }
    }
}
