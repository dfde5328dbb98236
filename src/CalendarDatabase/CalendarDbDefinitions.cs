/*
 * Holds the calendar database's schema version, the SQL scripts that build or upgrade it, and the
 * command texts and parameter names used against its appointment table. CURRENT_VERSION equals the
 * VERSION of the highest nested definition class. Version 1 supplies the initial creation script,
 * and versions 2 and 3 supply migrate-up scripts. Every script comes from an assembly resource
 * through LoadEmbeddedResource.
 */
using System;
using System.IO;
using System.Reflection;
using CALBEREL.Atlas.UserPresence.CalendarSync;
namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Declarations of database tables, column names and database commands.
    /// Add database upgrade scripts to 
    /// it they need to be immediately present (e.g. added to the executing assembly).
    /// Supports incremental upgradability.
    /// </summary>
    internal static class CalendarDbDefinitions
    {

        /// <summary> Name of the version # property string </summary>
        public const string VERSION_IDENTIFIER = "UserPresence.CalendarDbVersion";

        #region Database version / upgrade definitions / embedded scripts resource path base

        /// <summary>
        /// Must stay equal to the VERSION of the newest DbVersionDefinition class, currently
        /// DbVersionDefinition_03.
        /// </summary>
        public const int CURRENT_VERSION = 3;

        /// <summary>
        /// Reads an embedded script as text. Because the Type overload of GetManifestResourceStream
        /// scopes the name by that type's namespace, "SqlScripts.InitialCreateV01.sql" resolves to
        /// "CALBEREL.Atlas.UserPresence.CalendarDatabase.SqlScripts.InitialCreateV01.sql".
        /// </summary>
        public static string LoadEmbeddedResource(string a_ResourceName)
        {
            var thisAssembly = typeof(CalendarDbDefinitions).Assembly;

            using (Stream stream = thisAssembly.GetManifestResourceStream(typeof(CalendarDbDefinitions), a_ResourceName))
            {
                // A missing or misnamed resource gives a null stream, so this throws rather than
                // returning an empty script.
                if (stream == null)
                    throw new Exception("Resource '" + a_ResourceName + "' not found.");

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }


   
        #region Database version 01 definition

        /// <summary>
        /// Definition of DB version 1
        /// </summary>
        public static class DbVersionDefinition_01
        {
            /// <summary>
            /// Version 1 is the only definition with a full table creation script; later versions
            /// only migrate up from the one before.
            /// </summary>
            public const int VERSION = 1;

            private const string DbTableCreationScript_EmbeddedResourceName = "SqlScripts.InitialCreateV01.sql";

            public static string GetDbTablesCreationScript()
            {
                return LoadEmbeddedResource(DbTableCreationScript_EmbeddedResourceName);
            }
        } //end definition of DB version 1


        #endregion Database version definitions

        #region Database version 02 definition
        /// <summary>
        /// Upgrade step from version 1 to version 2.
        /// </summary>
        public static class DbVersionDefinition_02
        {
            public const int VERSION = 2;

            private const string DbTableCreationScript_MigrateUpScript = "SqlScripts.MigrateUpV02.sql";

            public static string GetDbMigrateUpScript()
            {
                return LoadEmbeddedResource(DbTableCreationScript_MigrateUpScript);
            }
        }
        #endregion

        #region Database version 03 definition
        /// <summary>
        /// Upgrade step from version 2 to version 3.
        /// </summary>
        public static class DbVersionDefinition_03
        {
            public const int VERSION = 3;

            private const string DbTableCreationScript_MigrateUpScript = "SqlScripts.MigrateUpV03.sql";

            public static string GetDbMigrateUpScript()
            {
                return LoadEmbeddedResource(DbTableCreationScript_MigrateUpScript);
            }
        }
        #endregion

        #endregion Database version / upgrade definitions / embedded scripts resource path base



        public const string STOREDPROCEDURE_DeleteOrphanedMemberLists = "[dbo].[Calendar_DeleteOrphanedMembersLists]";

        /// <summary>
        /// Selects a user's appointments whose clip range overlaps the sync range. Both comparisons
        /// are strict, so with a range starting at 10:00, an appointment clipped to 09:00–10:00 is
        /// not returned.
        /// </summary>
        public const string CMD_SelectDatasourceKeys = "SELECT [DataSourceKey],[DataSourceType],[DataSourceEntryId] FROM " +
                       " [dbo].[CalendarAppointmentDefinition] WHERE [UserGuid] = @userGuid" +
                       " AND [ClipEndUtc] > @StartOfSyncRangeUtc AND [ClipStartUtc] < @EndOfSyncRangeUtc";

        /// <summary>
        /// These three names must match the placeholders in CMD_SelectDatasourceKeys exactly.
        /// </summary>
        public const string CMD_SelectDataSourceKeys_PARAM_UserGuid = "@userGuid";

        public const string CMD_SelectDataSourceKeys_PARAM_StartOfSyncRangeUtc = "@StartOfSyncRangeUtc";

        public const string CMD_SelectDataSourceKeys_PARAM_EndOfSyncRangeUtc = "@EndOfSyncRangeUtc";

        /// <summary>
        /// Unlike the other command, this names the table with its database prefix.
        /// </summary>
        public const string CMD_SelectDistinctUserGuids = "SELECT DISTINCT [UserGuid] FROM [XPDATA].[dbo].[CalendarAppointmentDefinition]";

    }
}
