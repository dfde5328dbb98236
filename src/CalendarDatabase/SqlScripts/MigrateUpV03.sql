CREATE PROCEDURE [dbo].[Calendar_DeleteOrphanedMembersLists]
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM [dbo].[CalendarAppointmentMemberListEntry]
    WHERE [MemberListId] IN (
        SELECT l.[Id] FROM [dbo].[CalendarAppointmentMemberList] l
        WHERE NOT EXISTS (SELECT 1 FROM [dbo].[CalendarAppointmentDefinition] d WHERE d.[MemberListId] = l.[Id])
          AND NOT EXISTS (SELECT 1 FROM [dbo].[CalendarAppointmentException] x WHERE x.[ChangedMemberListId] = l.[Id]));

    DELETE FROM [dbo].[CalendarAppointmentMemberList]
    WHERE NOT EXISTS (SELECT 1 FROM [dbo].[CalendarAppointmentDefinition] d WHERE d.[MemberListId] = [CalendarAppointmentMemberList].[Id])
      AND NOT EXISTS (SELECT 1 FROM [dbo].[CalendarAppointmentException] x WHERE x.[ChangedMemberListId] = [CalendarAppointmentMemberList].[Id]);

    -- the number of member lists deleted
    SELECT CAST(@@ROWCOUNT AS INT);
END
GO
