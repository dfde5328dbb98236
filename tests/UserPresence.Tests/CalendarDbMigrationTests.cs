/*
 * Runs the calendar database creation and migration against a TestDatabase. It checks that an
 * empty database is built at version 3 with five Calendar tables and that a second run leaves it
 * at that version. It also checks that a database built by the version 1 script and marked as
 * version 1 is migrated to version 3.
 */
using System.Reflection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using Xunit;

namespace UserPresence.Tests
{
    public class CalendarDbMigrationTests
    {
        /// <summary>
        /// Counts the tables in SQLite's schema table whose names start with Calendar.
        /// </summary>
        private static int CalendarTableCount() =>
            (int)TestDatabase.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'Calendar%'");

        [Fact]
        public void FreshDatabaseIsCreatedAtVersion3AndASecondCallRunsNoScript()
        {
            using (new TestDatabase())
            {
                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();

                Assert.Equal(3, ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER));
                Assert.True(CalendarDbCreationAndMigration.CheckDbTableVersionMatch());
                // Five tables show that the creation scripts ran, and not only that the version
                // number was written.
                Assert.Equal(5, CalendarTableCount());

                // the scripts' CREATE statements would fail on existing tables
                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();
                Assert.Equal(3, ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER));
            }
        }

        [Fact]
        public void DatabaseAtVersion1IsMigratedTo3()
        {
            using (new TestDatabase())
            {
                // ExecuteSqlScript is private, so reflection runs the version 1 creation script to
                // build the old schema directly. The version is then set to 1, so the migration
                // starts from there and must run the later scripts.
                typeof(CalendarDbCreationAndMigration).GetMethod("ExecuteSqlScript", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { CalendarDbDefinitions.DbVersionDefinition_01.GetDbTablesCreationScript() });
                ATDataServices.SetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER, 1);

                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();

                Assert.Equal(3, ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER));
                // After migrating from version 1, seven indexes whose names start with IX_Calendar
                // must exist.
                Assert.Equal(7, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_Calendar%'"));
                // version 3's procedure: with no member lists, none is deleted
                Assert.Equal(0, TestDatabase.Procedure("[dbo].[Calendar_DeleteOrphanedMembersLists]"));
            }
        }
    }
}
