CREATE TABLE [dbo].[CalendarTimezone] (
    [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TimezoneName] NVARCHAR(256) NOT NULL
)
GO
CREATE TABLE [dbo].[CalendarAppointmentMemberList] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [dbo].[CalendarAppointmentMemberListEntry] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MemberListId] BIGINT NOT NULL REFERENCES [dbo].[CalendarAppointmentMemberList] ([Id]) ON DELETE CASCADE,
    [Name] NVARCHAR(255) NULL,
    [eMail] NVARCHAR(255) NULL,
    [UserGuid] UNIQUEIDENTIFIER NULL
)
GO
CREATE TABLE [dbo].[CalendarAppointmentDefinition] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserGuid] UNIQUEIDENTIFIER NOT NULL,
    [DataSourceType] TINYINT NOT NULL,
    [DataSourceKey] NVARCHAR(128) NOT NULL,
    [DataSourceEntryId] NVARCHAR(MAX) NULL,
    [LastModificationTime] DATETIME NULL,
    [Date] DATE NULL,
    [StartTime_TZ] TIME NULL,
    [Duration_min] INT NULL,
    [TimezoneId] INT NOT NULL REFERENCES [dbo].[CalendarTimezone] ([Id]),
    [ClipStartUtc] DATETIME NOT NULL,
    [ClipEndUtc] DATETIME NOT NULL,
    [AllDayEvent] BIT NULL,
    [Subject] NVARCHAR(255) NULL,
    [Location] NVARCHAR(255) NULL,
    [Category] NVARCHAR(255) NULL,
    [IsPrivate] BIT NULL,
    [BusyState] INT NULL,
    [ResponseState] INT NULL,
    [Organizer] NVARCHAR(255) NULL,
    [MemberListId] BIGINT NULL REFERENCES [dbo].[CalendarAppointmentMemberList] ([Id]),
    [XPhoneMeeting] UNIQUEIDENTIFIER NULL,
    [RecurrencePattern] VARBINARY(MAX) NULL,
    CONSTRAINT [UQ_CalendarAppointmentDefinition_Key] UNIQUE ([UserGuid], [DataSourceType], [DataSourceKey])
)
GO
CREATE TABLE [dbo].[CalendarAppointmentException] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserGuid] UNIQUEIDENTIFIER NOT NULL,
    [DataSourceType] TINYINT NOT NULL,
    [DataSourceKey] NVARCHAR(128) NOT NULL,
    [OriginalDate] DATE NOT NULL,
    [Cancelled] BIT NULL,
    [ChangedDate] DATE NULL,
    [ChangedStartTime_TZ] TIME NULL,
    [ChangedAllDayEvent] BIT NULL,
    [ChangedDuration_min] INT NULL,
    [ChangedSubject] NVARCHAR(MAX) NULL,
    [ChangedLocation] NVARCHAR(MAX) NULL,
    [ChangedTimezoneId] INT NULL REFERENCES [dbo].[CalendarTimezone] ([Id]),
    [ChangedXPhoneMeeting] UNIQUEIDENTIFIER NULL,
    [ResponseState] INT NULL,
    [ChangedMemberListId] BIGINT NULL REFERENCES [dbo].[CalendarAppointmentMemberList] ([Id]),
    CONSTRAINT [FK_CalendarAppointmentException_Definition] FOREIGN KEY ([UserGuid], [DataSourceType], [DataSourceKey])
        REFERENCES [dbo].[CalendarAppointmentDefinition] ([UserGuid], [DataSourceType], [DataSourceKey]) ON DELETE CASCADE
)
GO
