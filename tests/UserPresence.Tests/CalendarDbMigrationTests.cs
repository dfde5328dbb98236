using System.Data;
using System.Reflection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using Xunit;

namespace UserPresence.Tests
{
    public class CalendarDbMigrationTests
    {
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
                typeof(CalendarDbCreationAndMigration).GetMethod("ExecuteSqlScript", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { CalendarDbDefinitions.DbVersionDefinition_01.GetDbTablesCreationScript() });
                ATDataServices.SetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER, 1);

                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();

                Assert.Equal(3, ATDataServices.GetVersion(CalendarDbDefinitions.VERSION_IDENTIFIER));
                Assert.Equal(7, (int)TestDatabase.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_Calendar%'"));
                // version 3's procedure: with no member lists, none is deleted
                Assert.Equal(0, TestDatabase.Scalar("[dbo].[Calendar_DeleteOrphanedMembersLists]", CommandType.StoredProcedure));
            }
        }

        [Fact]
        public void OrphanedMemberListsAreDeletedAndReferencedOnesKept()
        {
            using (new TestDatabase())
            {
                CalendarDbCreationAndMigration.CheckDatabaseVersionAndCreateOrMigrateTables();
                TestDatabase.Scalar(
                    "INSERT INTO [dbo].[CalendarTimezone] (TimezoneName) VALUES ('UTC');" +
                    "INSERT INTO [dbo].[CalendarAppointmentMemberList] DEFAULT VALUES;" +
                    "INSERT INTO [dbo].[CalendarAppointmentMemberList] DEFAULT VALUES;" +
                    "INSERT INTO [dbo].[CalendarAppointmentMemberListEntry] (MemberListId, Name) VALUES (1, 'kept'), (2, 'orphan');" +
                    "INSERT INTO [dbo].[CalendarAppointmentDefinition] (UserGuid, DataSourceType, DataSourceKey, TimezoneId, ClipStartUtc, ClipEndUtc, MemberListId) " +
                    "VALUES ('7d1c0e3a-5b8e-4f43-9d51-0f2a9e7c1b11', 1, 'key', 1, '2026-01-01 00:00:00.000', '2026-01-02 00:00:00.000', 1)");

                Assert.Equal(1, TestDatabase.Scalar("[dbo].[Calendar_DeleteOrphanedMembersLists]", CommandType.StoredProcedure));
                Assert.Equal(1L, TestDatabase.Scalar("SELECT Id FROM [dbo].[CalendarAppointmentMemberList]"));
                Assert.Equal("kept", TestDatabase.Scalar("SELECT Name FROM [dbo].[CalendarAppointmentMemberListEntry]"));
            }
        }
    }
}
