CREATE INDEX [IX_CalendarAppointmentDefinition_ClipEndUtc] ON [dbo].[CalendarAppointmentDefinition] ([ClipEndUtc])
GO
CREATE INDEX [IX_CalendarAppointmentDefinition_XPhoneMeeting] ON [dbo].[CalendarAppointmentDefinition] ([XPhoneMeeting])
GO
CREATE INDEX [IX_CalendarAppointmentDefinition_MemberListId] ON [dbo].[CalendarAppointmentDefinition] ([MemberListId])
GO
CREATE INDEX [IX_CalendarAppointmentException_Key] ON [dbo].[CalendarAppointmentException] ([UserGuid], [DataSourceType], [DataSourceKey])
GO
CREATE INDEX [IX_CalendarAppointmentException_ChangedXPhoneMeeting] ON [dbo].[CalendarAppointmentException] ([ChangedXPhoneMeeting])
GO
CREATE INDEX [IX_CalendarAppointmentException_ChangedMemberListId] ON [dbo].[CalendarAppointmentException] ([ChangedMemberListId])
GO
CREATE INDEX [IX_CalendarAppointmentMemberListEntry_MemberListId] ON [dbo].[CalendarAppointmentMemberListEntry] ([MemberListId])
GO
