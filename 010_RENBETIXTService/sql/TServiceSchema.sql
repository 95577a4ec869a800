/* TService base schema (database version 1.2.3000).
   Creates the tables, keys and the MetaData row at the version where TSDB.UpdateDataBase starts upgrading;
   the service's own UpdateDataBase brings the database to its latest version on its first start.
   SQL Server: CREATE DATABASE TService; then run this script in that database (sqlcmd -d TService -i TServiceSchema.sql). */

CREATE TABLE dbo.MetaData (
    DBVersion varchar(20) NOT NULL,
    TServiceMachineHistory varchar(max) NULL);
INSERT INTO dbo.MetaData (DBVersion) VALUES ('1.2.3000');

CREATE TABLE dbo.Log (
    ID int IDENTITY(1,1) CONSTRAINT PK_Log PRIMARY KEY,
    Time datetime NOT NULL CONSTRAINT DF_Log_Time DEFAULT (getdate()),
    LogCategory int NOT NULL CONSTRAINT DF_Log_LogCategory DEFAULT (0),
    LogEntry nvarchar(1000) NULL);

/* job machinery */
CREATE TABLE dbo.SchedulerJobs (
    SchedulerJobID int IDENTITY(1,1) CONSTRAINT PK_SchedulerJobs PRIMARY KEY,
    Job varchar(50) NOT NULL,
    JobPara varchar(350) NULL,
    Priority int NOT NULL CONSTRAINT DF_SchedulerJobs_Priority DEFAULT (50),
    TimeOut int NOT NULL CONSTRAINT DF_SchedulerJobs_TimeOut DEFAULT (3600),
    CycleSeconds int NULL,
    TimeFrom char(8) NULL,
    TimeTo char(8) NULL,
    DayList int NULL,
    DateFrom datetime NULL,
    DateTo datetime NULL,
    Disabled int NOT NULL CONSTRAINT DF_SchedulerJobs_Disabled DEFAULT (0),
    LastRun datetime NULL);

CREATE TABLE dbo.CurrentJobs (
    CurrentJobID bigint NOT NULL CONSTRAINT PK_CurrentJobs PRIMARY KEY,
    ReqID bigint NULL,
    Job varchar(50) NOT NULL,
    JobPara varchar(350) NULL,
    Priority int NULL,
    TimeOut int NULL,
    RequestTime datetime NULL,
    StartTime datetime NULL,
    EndTime datetime NULL,
    JobState int NULL,
    ProgressPercent int NULL,
    SubTasksTotal int NULL,
    SubTasksNotReady int NULL);

CREATE TABLE dbo.SubTasksNowToDo (
    SubTaskID int IDENTITY(1,1) CONSTRAINT PK_SubTasksNowToDo PRIMARY KEY,
    CurrentJobID bigint NULL,
    Job varchar(50) NOT NULL,
    JobPara varchar(250) NULL,
    Priority int NULL,
    TimeOut int NULL,
    DeviceID int NULL,
    JobState int NULL,
    RequestTime datetime NULL,
    StartTime datetime NULL);

/* devices */
CREATE TABLE dbo.Hardware (
    DeviceID int NOT NULL CONSTRAINT PK_Hardware PRIMARY KEY,
    DeviceType char(50) NULL,
    Description nvarchar(100) NULL,
    DeviceBaseType int NOT NULL CONSTRAINT DF_Hardware_DeviceBaseType DEFAULT (0),
    Parent int NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Hardware_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.Terminals (
    DeviceID int NOT NULL CONSTRAINT PK_Terminals PRIMARY KEY,
    DeviceType char(20) NOT NULL,
    Description nvarchar(100) NULL,
    Protocol varchar(10) NULL,
    TGroup int NOT NULL CONSTRAINT DF_Terminals_TGroup DEFAULT (1),
    ConnectionType int NOT NULL CONSTRAINT DF_Terminals_ConnectionType DEFAULT (0),
    IPAdress varchar(100) NULL,
    DeviceAdress char(2) NULL,
    SubDeviceAdress varchar(10) NULL,
    SerialPortPara varchar(100) NULL,
    ConnectionPara varchar(250) NULL,
    Disabled int NULL CONSTRAINT DF_Terminals_Disabled DEFAULT (0),
    MandantToken varchar(100) NULL,
    ExternalToken varchar(100) NULL,
    PinLen int NULL,
    PinPos int NULL,
    PinMode int NULL,
    PinGeneral varchar(10) NULL,
    CardCodeLen int NULL,
    CardCodePos int NULL,
    GlobalTimeZone int NULL,
    SummerTimeChangeMode int NULL,
    BookLockTimeOut int NULL,
    BookSecondsEnabled int NULL,
    DoorOpenMode int NULL,
    DoorOpeningMode int NULL,
    EventLogMode int NULL,
    DeviceLogMode int NULL,
    HandlingErrorMode int NULL,
    LockWriteMode int NULL,
    KeyAssignmentMode int NULL,
    KeylessEventRecordingMode int NULL,
    DialogTextMode int NULL,
    InfoDisplayMode int NULL,
    PocketCheckMode int NULL,
    ShowExternalInputTime int NULL,
    ShowExternalInputTimeOut int NULL,
    MonitoringTime int NULL,
    AccessControl int NULL,
    CalendarId int NULL,
    ComeKeyDefaultTimeZone int NULL,
    GoKeyDefaultTimeZone int NULL,
    RelayswitchTimeZone int NULL,
    TimeZoneIdNoPin int NULL,
    FGSelectList int NULL,
    InfoSelectList int NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Terminals_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.Doors (
    DeviceID int NOT NULL CONSTRAINT PK_Doors PRIMARY KEY,
    DoorType char(20) NULL,
    Description nvarchar(100) NULL,
    Connected int NULL,
    ConnectionNo int NULL,
    UnLockingTimeZone int NULL,
    UnblockingTime int NULL,
    LockingTimeZone int NULL,
    DoorOpeningMode int NULL,
    MonitoringTime int NULL,
    ConnectionType int NULL,
    SubDeviceAdress varchar(10) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Doors_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.CardReaders (
    DeviceID int NOT NULL CONSTRAINT PK_CardReaders PRIMARY KEY,
    ReaderType char(20) NULL,
    Description nvarchar(100) NULL,
    Connected int NULL,
    ConnectionNo int NULL,
    ConnectionType int NULL,
    SubDeviceAdress varchar(10) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_CardReaders_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.TerminalStates (
    DeviceID int NOT NULL CONSTRAINT PK_TerminalStates PRIMARY KEY,
    ConnStates decimal(18,0) NULL,
    ConnTests decimal(18,0) NULL,
    ConnLastOk datetime NULL,
    ConnLastErr datetime NULL,
    ConnQoSPercent int NULL,
    LastErrorMessage nvarchar(100) NULL,
    TEGetLastCompleteOk datetime NULL,
    OpMode nvarchar(100) NULL,
    LastGetOpModeOk datetime NULL,
    SerialNumber char(15) NULL,
    SyncLastOk datetime NULL,
    LastTermBoot datetime NULL,
    LastRamInit datetime NULL,
    Host nvarchar(200) NULL);

CREATE TABLE dbo.TerminalAuthentication (
    DeviceId int NOT NULL CONSTRAINT PK_TerminalAuthentication PRIMARY KEY,
    DeviceAuthSecret nvarchar(250) NULL,
    MandantToken varchar(100) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_TerminalAuthentication_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.TerminalStateDataHubs (
    DeviceId int NOT NULL,
    ConnectionUrl nvarchar(250) NOT NULL,
    TELastMaxSendedDataHub datetimeoffset NULL,
    LastSendMessage datetimeoffset NULL,
    CONSTRAINT PK_TerminalStateDataHubs PRIMARY KEY (DeviceId, ConnectionUrl));

/* access and time configuration */
CREATE TABLE dbo.Entrances (
    EntranceID int NOT NULL CONSTRAINT PK_Entrances PRIMARY KEY,
    Description nvarchar(100) NULL,
    Door int NOT NULL,
    CardReader int NOT NULL,
    LockingTimeZone int NULL,
    LockCode int NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Entrances_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.AreaZones (
    AreaZoneID int NOT NULL CONSTRAINT PK_AreaZones PRIMARY KEY,
    Description nvarchar(100) NULL,
    LockCode int NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_AreaZones_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.EnteredAreaZonesEntrances (
    EntranceID int NOT NULL,
    AreaZoneID int NOT NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_EnteredAreaZonesEntrances_LastTSUpdate DEFAULT (getdate()),
    CONSTRAINT PK_EnteredAreaZonesEntrances PRIMARY KEY (EntranceID, AreaZoneID));

CREATE TABLE dbo.AccessProfiles (
    AccessProfileID int NOT NULL CONSTRAINT PK_AccessProfiles PRIMARY KEY,
    Description nvarchar(100) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_AccessProfiles_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.AreaTimes (
    AccessProfileID int NOT NULL,
    AreaZoneID int NOT NULL,
    TimeZoneID int NOT NULL);

CREATE TABLE dbo.TimeZones (
    TimeZoneID int NOT NULL CONSTRAINT PK_TimeZones PRIMARY KEY,
    Description nvarchar(100) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_TimeZones_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.TimeZoneIntervals (
    TimeIntervalID int NOT NULL CONSTRAINT PK_TimeZoneIntervals PRIMARY KEY,
    TimeZoneID int NOT NULL,
    TimeFrom char(5) NULL,
    TimeTo char(5) NULL,
    DayList int NOT NULL CONSTRAINT DF_TimeZoneIntervals_DayList DEFAULT (0),
    LastTSUpdate datetime NULL CONSTRAINT DF_TimeZoneIntervals_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.Calendars (
    CalendarID int NOT NULL CONSTRAINT PK_Calendars PRIMARY KEY,
    Description nvarchar(100) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Calendars_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.Holidays (
    HolidayID int NOT NULL CONSTRAINT PK_Holidays PRIMARY KEY,
    HolidayDate datetime NULL,
    DayType int NOT NULL CONSTRAINT DF_Holidays_DayType DEFAULT (0),
    Description nvarchar(100) NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_Holidays_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.CalendarHoliday (
    CalendarID int NOT NULL,
    HolidayID int NOT NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_CalendarHoliday_LastTSUpdate DEFAULT (getdate()),
    CONSTRAINT PK_CalendarHoliday PRIMARY KEY (CalendarID, HolidayID));

/* lists and mappings */
CREATE TABLE dbo.SelectLists (
    SelectListID int NOT NULL CONSTRAINT PK_SelectLists PRIMARY KEY,
    Description nvarchar(100) NULL,
    ListType int NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_SelectLists_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.SelectListEntries (
    SelectListEntryID int NOT NULL CONSTRAINT PK_SelectListEntries PRIMARY KEY,
    SelectListID int NOT NULL,
    EntryKey varchar(10) NULL,
    EntryText nvarchar(50) NULL,
    OrderKey int NULL,
    Disabled int NULL,
    ValidToDate datetime NULL,
    EnabledTGroups bigint NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_SelectListEntries_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.IDCardsSelectListEntries (
    CardCode char(22) NOT NULL,
    SelectListEntryID int NOT NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_IDCardsSelectListEntries_LastTSUpdate DEFAULT (getdate()),
    CONSTRAINT PK_IDCardsSelectListEntries PRIMARY KEY (CardCode, SelectListEntryID));

CREATE TABLE dbo.MappingSelectLists (
    DeviceId int NOT NULL,
    SelectListName varchar(50) NOT NULL,
    AnzeigeName nvarchar(100) NULL,
    CONSTRAINT PK_MappingSelectLists PRIMARY KEY (DeviceId, SelectListName));

CREATE TABLE dbo.MappingSelectListEntryBuchungaktion (
    DeviceId int NOT NULL,
    SelectListName varchar(50) NOT NULL,
    SelectListEntryText nvarchar(50) NOT NULL,
    BuchungType int NOT NULL,
    AnzeigeName nvarchar(100) NULL,
    IconId varchar(50) NULL,
    SortierungSpalte int NOT NULL CONSTRAINT DF_MappingSelectListEntryBuchungaktion_SortierungSpalte DEFAULT (0),
    CONSTRAINT PK_MappingSelectListEntryBuchungaktion PRIMARY KEY (DeviceId, SelectListName, SelectListEntryText));

CREATE TABLE dbo.MappingTEExtended (
    Id uniqueidentifier NOT NULL CONSTRAINT PK_MappingTEExtended PRIMARY KEY CONSTRAINT DF_MappingTEExtended_Id DEFAULT (newid()),
    DeviceId int NOT NULL,
    SourceKeyName varchar(50) NOT NULL,
    DestinationTEColumnName varchar(50) NOT NULL,
    IsSelectList bit NOT NULL CONSTRAINT DF_MappingTEExtended_IsSelectList DEFAULT (0));

/* cards and presence */
CREATE TABLE dbo.IDCards (
    CardCode char(22) NOT NULL CONSTRAINT PK_IDCards PRIMARY KEY,
    UId varchar(50) NULL,
    Type int NULL,
    EnabledTGroups bigint NOT NULL CONSTRAINT DF_IDCards_EnabledTGroups DEFAULT (0),
    PIN varchar(10) NULL,
    PINMENACE varchar(10) NULL,
    ValidFromDate datetime NULL,
    ValidToDate datetime NULL,
    Account1 varchar(20) NULL,
    Account2 varchar(20) NULL,
    Account3 varchar(20) NULL,
    Account4 varchar(20) NULL,
    Account5 varchar(20) NULL,
    AccountTime datetime NULL,
    PermAccessRepeat int NULL,
    PermBookManual bit NULL,
    PermExtended int NULL,
    PermGpsTracking bit NULL,
    PermKeyInfo int NULL,
    PermKeyOfficial int NULL,
    PermKeySel int NULL,
    PermProject int NULL,
    Disabled int NULL CONSTRAINT DF_IDCards_Disabled DEFAULT (0),
    PersonToken varchar(100) NULL,
    AccessProfile int NULL,
    LockProfile int NULL,
    GAreaZone int NULL,
    GPresenceState int NULL,
    GLastPresenceChange datetime NULL,
    GLastAreaZoneChange datetime NULL,
    LastTSUpdate datetime NULL CONSTRAINT DF_IDCards_LastTSUpdate DEFAULT (getdate()));

CREATE TABLE dbo.IDCardSetStates (
    DeviceID int NOT NULL,
    CardCode char(22) NOT NULL,
    LastTSUpdateInLastSetting datetime NULL CONSTRAINT DF_IDCardSetStates_LastTSUpdateInLastSetting DEFAULT '20000101',
    LastSendTime datetime NULL,
    ValidityInLastSetting int NULL,
    ValidityNow int NULL,
    ToSendNow int NULL,
    CONSTRAINT PK_IDCardSetStates PRIMARY KEY (DeviceID, CardCode));

CREATE TABLE dbo.Presence (
    CardCode char(22) NOT NULL CONSTRAINT PK_Presence PRIMARY KEY,
    LastPresenceChange datetime NULL,
    PresenceState int NULL,
    AreaZone int NULL,
    LastAreaZoneChange datetime NULL,
    LastDeviceId int NULL,
    PresenceSourceType int NOT NULL CONSTRAINT DF_Presence_PresenceSourceType DEFAULT (0));

CREATE TABLE dbo.PresenceStateDataHub (
    ID uniqueidentifier NOT NULL CONSTRAINT PK_PresenceStateDataHub PRIMARY KEY,
    S_LastChange datetimeoffset NULL,
    MaxLastPresenceChange datetimeoffset NULL,
    MandantToken varchar(100) NULL);

/* events */
CREATE TABLE dbo.TE (
    TEventID int IDENTITY(1,1) CONSTRAINT PK_TE PRIMARY KEY,
    CardCode char(22) NULL,
    TEventTime datetime NOT NULL,
    TEventType int NOT NULL,
    TESubType int NULL,
    TEParFG varchar(10) NULL,
    DeviceID int NOT NULL,
    TEGetTime datetime NOT NULL CONSTRAINT DF_TE_TEGetTime DEFAULT (getdate()),
    InputOutputNo int NULL,
    TEStorageState int NULL,
    TeParProject varchar(20) NULL,
    TeParCategory varchar(20) NULL,
    TeParKst varchar(20) NULL,
    TeParExtended varchar(20) NULL,
    Pin varchar(10) NULL,
    EventDeviceId int NULL,
    TEParseTime datetime NULL,
    ExternalToken nvarchar(100) NULL,
    Latitude float NULL,
    Longitude float NULL,
    PhotoVerificationBase64 nvarchar(max) NULL,
    SendDataHubUrl nvarchar(250) NULL);
