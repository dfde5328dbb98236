/*
 * Creates the calendar tables or migrates them to a newer schema, using a schema version stored
 * under a version identifier. The stored version selects a case in a switch. Version 0 runs the
 * version 1 creation script, and each later case runs one migration script. After each step the
 * new version is saved, and control jumps to the next case. ExecuteSqlScript runs each script on
 * the "Main" connection as separate batches split at GO lines.
 */
using CALBEREL.Atlas.Data;
using System;
using System.Data;
using System.Data.SqlClient;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    static class CalendarDbCreationAndMigration
    {
        public static bool CheckDbTableVersionMatch()
        {
            // True only on exact equality, so a stored version that is lower or higher than the
            // current one both return false.
            return ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER) == CalendarDbDefinitions.CURRENT_VERSION;
        }

        public static void CheckDatabaseVersionAndCreateOrMigrateTables()
        {
            int currentDbVersion = ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER);

            Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Current Calendar DB Version is {currentDbVersion}");

            // Example: a stored version of 1 enters case 1 and migrates to 2. Its goto then runs
            // case 2, which migrates to 3 and breaks. A stored version of 3 does nothing.
            switch (currentDbVersion)
            {
                case 0:
                    // Create Database with version 1, then migrate up
                    {
                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Trying to create Calendar DB tables");

                        // run the creation script of version 1
                        var sqlScript = CalendarDbDefinitions.DbVersionDefinition_01.GetDbTablesCreationScript();
                        ExecuteSqlScript(sqlScript);

                        currentDbVersion = CalendarDbDefinitions.DbVersionDefinition_01.VERSION;
                        // The version is saved right after its own script succeeds. If a later
                        // step throws, the next call reads this value and resumes from the
                        // following case instead of creating the tables again.
                        ATDataServices.SetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER, currentDbVersion);

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Calendar DB created. Version is now {currentDbVersion}");
                        // C# does not allow implicit fall-through, so goto case chains the steps.
                        goto case 1;
                    }
                case 1:
                    // Update Database v1 to v2
                    {
                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Trying to migrate Calendar DB tables from Version {currentDbVersion} to Version 2");

                        var sqlScript = CalendarDbDefinitions.DbVersionDefinition_02.GetDbMigrateUpScript();
                        ExecuteSqlScript(sqlScript);

                        currentDbVersion = CalendarDbDefinitions.DbVersionDefinition_02.VERSION;
                        ATDataServices.SetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER, currentDbVersion);

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Calendar DB migrated. Version is now {currentDbVersion}");
                        goto case 2;
                    }
                case 2:
                    // Update Database v2 to v3
                    {
                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Trying to migrate Calendar DB tables from Version {currentDbVersion} to Version 3");

                        var sqlScript = CalendarDbDefinitions.DbVersionDefinition_03.GetDbMigrateUpScript();
                        ExecuteSqlScript(sqlScript);

                        currentDbVersion = CalendarDbDefinitions.DbVersionDefinition_03.VERSION;
                        ATDataServices.SetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER, currentDbVersion);

                        Log.CalendarDb.INFO(() => $"{nameof(CalendarDbCreationAndMigration)}: Calendar DB migrated. Version is now {currentDbVersion}");
                        // Case 2 performs the last migration step in the chain, so it ends the
                        // chain here.
                        break;
                    }
                case 3:
                    break;
                default:
                    // Any value other than 0 to 3 lands here, and the schema is left untouched.
                    Log.CalendarDb.WARNING(() => $"{nameof(CalendarDbCreationAndMigration)}: Calendar DB Version is {currentDbVersion} higher than supported ({CalendarDbDefinitions.CURRENT_VERSION})");
                    break;
            }
        }

        private static void ExecuteSqlScript(string a_script)
        {
            var conn = ATDataServices.GetDBConnection("Main");
            using (conn.StartDataAccess(true))
            {
                using (SqlConnection c = conn.SqlConnection!)
                {
                    // Split the script by GO statements
                    var batches = a_script.Split(new string[] { Environment.NewLine + "GO" }, int.MaxValue, StringSplitOptions.RemoveEmptyEntries);

                    // Execute each batch separately
                    foreach (var batch in batches)
                    {
                        // The split separator is the platform newline followed by "GO". For
                        // example, "A" + NewLine + "GO" + NewLine + "B" splits into "A" and
                        // NewLine + "B", and the trim reduces the second piece to "B".
                        string trimmedBatch = batch.Trim();
                        if (string.IsNullOrWhiteSpace(trimmedBatch))
                            continue; // Skip empty batches

                        using (SqlCommand sqlCommand = c.CreateCommand())
                        {
                            sqlCommand.Connection = c;
                            sqlCommand.CommandType = CommandType.Text;
                            sqlCommand.CommandText = trimmedBatch;
                            // Batches run in script order. An exception stops the remaining
                            // batches and propagates to the caller, so the caller's SetVersion for
                            // that step is never reached.
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
