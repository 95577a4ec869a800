using System;
using RENBETIX.TService.TerminalLayer.Models;
using System.Xml.Serialization;

namespace TService
{
    public enum PresenceSourceType
    {
        TSTerminalDataHub = 0,
        TSTerminalLegacy = 1,
        TSWebserviceApi = 2
    }

    /// <summary>
    /// Zustände von Quell- und Zieldaten auf Terminals und in TService
    /// </summary>
    public enum TEStorageStates
    {
        None = 0,
        ReadFromTerminal = 1,
        DeletedInTerminal = 2,
        Parsed = 3,
        RequestedOfApp = 4,
        ReadFromApp = 5,
        Deleted = 6
    }

    public enum TESubTypes
    {
        None = 0,
        DoorUnlockedByCard = 1,
        DoorUnlockedByPermanentUnlocking = 2,
        DoorUnlockedByPushButton = 3,
        DoorUnlockedByPin = 4,
        DoorUnlockedByHost = 5,
        DoorLocked = 6,
        DoorOpened = 7,
        DoorClosed = 8,
        CardNotAuthorized = 9,
        CardUnknown = 10,
        PinNotAuthorized = 11,
        PinUnknown = 12,
        AlertDoorOpenedUnauthorized = 13,
        AlertCodeEntered = 14,
        AlertDoorOpenTooLong = 15,
        AlertOffUnblocking = 16,
        AlertOffDoorClosed = 17,
        LockKeyCodeUpdated = 18,
        AlertDoorOpened = 19,
        AlertOff = 20,
        AlertSabotage = 21,
        Ok = 22,
        PinExpected = 23,
        PinTimeout = 24,
        Pin = 25,
        Card = 26,
        DoorUnlocked = 27,
        InputLocked = 28,
        InputUnlocked = 29,
        IoOpened = 30,
        IoClosed = 31,
        Busy = 32,
        Disabled = 33,
        Error = 34,
        ErrorAreaUnknown = 35,
        ErrorDeviceUnknown = 36,
        ErrorConfig = 37,
        ErrorData = 38,
        ErrorSecurity = 39,
        SecurityKeyChanged = 40,
        SecurityKeyNotChanged = 41,
        Boot = 42,
        PermissionUpdate = 43,
        LockKeyCodeUpdateFailed = 44,
        AccessAllow = 45,
        AccessGranted = 46,
        DeviceActive = 47,
        DeviceInactive = 48,
        DoorUnlockedReset = 49,
        DoorUnlockedSet = 50,
        ESignESign = 51,
        EntranceAllow = 52,
        EntrancesMax = 53,
        EntrancesMin = 54,
        EntrancesNull = 55,
        EntrancesUnlimited = 56,
        GlobalTimeActive = 57,
        GlobalTimeInactive = 58,
        InvalidPinOfficeMode = 59,
        LampKeyDoor = 60,
        LampOpenDoor = 61,
        LampWaitDoor = 62,
        ManualUnlock = 63,
        PassbackAbort = 64,
        PassbackReset = 65,
        PassbackViolation = 66,
        RelayActive = 67,
        RelayAutomatically = 68,
        TimeTransaction = 69,
        WayRejected = 70,
        WayRejectedSafe = 71,
    }

    [Flags]
    public enum TEventTypes
    {
        Come = 1,
        Go = 2,
        ComeOfficially = 4,
        GoOfficially = 8,
        BreakBegin = 16,
        BreakEnd = 32,
        InterruptionBegin = 64,
        InterruptionEnd = 128,
        AccessControl = 256,
        DeviceEvent = 512,
        Alarm = 1024,
        AlarmStatusTerminated = 2048,
        Other = 4096,
        BeginWithExtended = 8192,
        EndWithExtended = 16384,
        None = 0xFFFF,
        ComeAfterBreak = Come | BreakEnd,
        GoIntoBreak = Go | BreakBegin,
        ESign = 0x10000,
        // booking without a time stamp of its own (bit 0x20000) of the kind named
        ComeNoTimestamp = 0x20000 | Come,
        GoNoTimestamp = 0x20000 | Go,
        ComeOfficiallyNoTimestamp = 0x20000 | ComeOfficially,
        GoOfficiallyNoTimestamp = 0x20000 | GoOfficially,
    }

    /// <summary>
    /// Typ des TSTerminalAusführungsObjekts
    /// </summary>
    [Flags]
    public enum TSResponseTypes
    {
        [XmlEnum] Error = 1,
        [XmlEnum] Message = 2,
        [XmlEnum] Data = 4,
        [XmlEnum] TSFiles = 8,
        [XmlEnum] LockEncrypted = 16,
        [XmlEnum] XmlSerialized = 32,
        [XmlEnum] DataRaw = 64
    }

    /// <summary>
    /// Arten der Token zur Kommunikation mit den Terminals
    /// </summary>
    [Flags]
    public enum TSDeviceCommands
    {
        ClearCmd = 1,
        Debug = 2,
        DeleteTE = 4,
        ReadTE = 8,
        RenameCmd = 16,
        SendHardwareDef = 32,
        SendIDCards = 64,
        TerminalReset = 128,
        UndeleteTE = 256,
    };

    /// <summary>
    /// Legt die auszuführende Tätigkeit im AppReqProcessTSTerminalObject-Objekt fest
    /// </summary>
    public enum TSDeviceDataAction
    {
        None = 0,
        BuildDeviceData = 1,
        BuildAccessProfile = 2,
        BuildDoorProfile = 3,
        BuildHolidayProfile = 4,
        GetSelectListData = 5,
        GetStructureDef = 6
    }

    /// <summary>
    /// WebService-Kommandos zur Ausführung von Aktionen in TS
    /// </summary>
    public enum TSAppReqCmds
    {
        /// <summary>
        /// Tokens zum Auslesen des Status. Liefert TSTerminalRequestStatusObject['s]
        /// </summary>
        GetAppReqState = 1,

        // veraltet: stattdessen 'TSAppReqCmds.GetHardwareDef' (kein [Obsolete]: XmlSerializer liest solche Enum-Werte nicht)
        GetDeviceParaFromDB = 5,

        /// <summary>
        /// Übertragung der Aufzeichnungen
        /// Verarbeitung vor Senden der Daten in TService
        /// </summary>
        GetTE = 10,

        /// <summary>
        /// Übertragung der Aufzeichnungen
        /// Verarbeitung nach Erhalt in der Anwendung
        /// </summary>
        GetTEFromDevice = 15,

        /// <summary>
        /// Verschiebung der Aufzeichnungen in der Datenbank, nach Ausführung von 'SendTimi2TE'
        /// Default: 'DelTerminalTE'-Kommando löscht nicht die DB; Tokens 'GetDeviceEvents' und 'SendTimi2Events' übernehmen das Löschen
        /// 'ClearDBLog' löscht nur Aufzeichnungen der mit der Anwendung ausgetauschten Aufzeichnungen
        /// </summary>
        DeleteTE = 20,

        /// <summary>
        /// Löschen Aufzeichnungen im Terminal, nachdem diese in TService eingelesen und mit Kommando 'SendTimi2TE' verarbeitet wurden
        /// </summary>
        DeleteTEFromDevice = 25,

        /// <summary>
        /// Aufzeichnung im Terminal als "ungelesen" markieren (wie nach dem Kaltstart)
        /// Nach Rückmeldung der Anwendung 'RecallTEFromDevice' wird im Table QueueAppRequest TEStorageState = TSTerminalEventStorageStates.RequestedOfApp gesetzt
        /// Das erneut ausgeführte Kommando zum Abholen der Aufzeichnungen 'GetDeviceEvents' wird erst nach Ablauf der Mindestsperrzeit ausgeführt
        /// </summary>
        RecallTEFromDevice = 35,
        ParseTE = 37,

        /// <summary>
        /// Ausführen von Dialogen über Async Serial/Com Interface auf dem Terminalhost
        /// </summary>
        ExecuteInterface = 38,

        SetIDCards = 40,
        SetIDCardsToDevice = 45,
        GetIDCards = 50,

        SetSchedulerPara = 60,
        GetSchedulerPara = 65,

        SetHardwareDef = 70,
        SetHardwareDefToDevice = 75,
        GetHardwareDef = 80,

        GetTSState = 90,
        SetTSState = 95,

        GetDeviceState = 100,
        GetOpModeFromDevice = 105,
        SetOpModeToDevice = 110,
        SetPresenceState = 120,
        GetPresenceState = 125,

        SetAccessControlDef = 130,
        GetAccessControlDef = 135,
        SetTimeZoneDef = 140,
        GetTimeZoneDef = 145,
        SetCalendarDef = 150,
        GetCalendarDef = 155,

        SetToDevice = 200,

        DelBaseLogFile = 210,
        DelStateLogFile = 220,

        SyncData = 300,

        ImportFile = 310,

        GetDeviceFile = 320,

        AuthentStick = 330,

        #region Scheduler Erweitung
        RunSchedulerJob = 500,
        #endregion

        #region ZK-Berechtigungsprofil
        GetTCZKBerechtigungsProfilDokument = 600
        #endregion
    }

    /// <summary>
    /// Struktur wird in Nachrichten verwendet
    /// </summary>
    public enum TSStructureTypes
    {
        Unknown = 0,

        /// <summary>
        /// TSEventList and TSEvent-Objekte für Übermittlung von Buchungsdaten
        /// Enthält auch Accountinken im Element 'AccountInfo'
        /// </summary>
        Event = 1,

        /// <summary>
        /// TSList and TSItem-Objekte für allgemeine Listenverwaltung
        /// </summary>
        List = 2,

        /// <summary>
        /// TSAccessList[Item]-Objekt zur Übertragung der Zugangsdaten der Mitarbeiter
        /// </summary>
        AccessList = 4
    }

    /// <summary>
    /// Legt die zu verarbeitende Anfrage vom Terminal fest
    /// </summary>
    public enum TSAppReqTypes
    {
        [XmlEnum]
        DataSet = 1,
        [XmlEnum]
        TSFiles = 2
    }

    /// <summary>
    /// Berechtigungsschema zur Zugriffskontrolle durch die Anwendung
    /// Bit 8-15: Definiert Schema für Prüfung, ob Benutzer innerhalb der Gruppe (&lt; 16) zugreifen darf
    /// Bit 7:    Legt die Basiskonfiguration fest (0 = in Prüfung nicht berücksichtigt)
    /// Bit 6:    Karten mit diesem Wert sind berechtigt, die Parametrierung des Gerätes und der angeschlossenen Komponenten zu verändern
    /// Bit 5:    Für virtuelle Kartennummer 0xFFFFFFFF und 0xFFFFFFFE (umgedrehte Kartennummer)
    /// Bit 4:    Karten mit diesem Wert dürfen zu jeder Zeit öffnen und schließen (unabhänig von der Zeitkonfiguration)
    /// Bit 3:    Prüfwert zur Erkennung von besonderen PIN-Code Karten, Zahl im mittleren Bereich der PIN-Binärdarstellung
    /// Bit 2:    Berechtigt ausschließlich die Eingabe der Karten- bzw. PIN-Nummer (Programmier- und Zutrittcodechipfunktion)
    /// Bit 1:    Ausnahme für endliche Karten; wenn auf diese Karte noch ein Guthaben vorhanden ist, kann Karte benutzt werden
    /// Bit 0:    Legt fest, ob endliche Karten zugelassen sind (1 = Karte nicht complementär (im Programm nicht erlaubtes Wort) bzw. Zahl i.d. Wortmitte = 2-er Potenz), unabhängig davon wird immer ein vorhandenes Guthaben beachtet
    /// </summary>
    [Flags]
    public enum TSCardTypes : byte
    {
        Transport = 0,
        Status = 1,
        Unknown = 2,
        User = 4,
        Pin = 8,
        General = 16,
        Virtual = 32,
        WildCard = 64,
        PinCode = Pin,
        HasPin = Pin,
        Group = General,
        Guest = Virtual,
        SapCard = WildCard,
        PinAndCard = 128,
        DuoIdCard = PinAndCard,
    }

    [Flags]
    internal enum TSCountries
    {
        DeBadenWuerttemberg = 0x0001,
        DeBayern = 0x0002,
        DeBerlin = 0x0004,
        DeBrandenburg = 0x0008,
        DeBremen = 0x0010,
        DeHamburg = 0x0020,
        DeHessen = 0x0040,
        DeMecklenburgVorpommern = 0x0080,
        DeNiedersachsen = 0x0100,
        DeNordrheinWestfalen = 0x0200,
        DeRheinlandPfalz = 0x0400,
        DeSaarland = 0x0800,
        DeSachsen = 0x1000,
        DeSachsenAnhalt = 0x2000,
        DeSchleswigHolstein = 0x4000,
        DeThueringen = 0x8000
    }

    [Flags]
    public enum TSDayTypes
    {
        Sunday = 0x0001,
        Monday = 0x0002,
        Tuesday = 0x0004,
        Wednesday = 0x0008,
        Thursday = 0x0010,
        Friday = 0x0020,
        Saturday = 0x0040,
        Holiday1 = 0x0080,
        Holiday2 = 0x0100,
        SpecialDay1 = 0x0200,
        SpecialDay2 = 0x0400,
        SpecialDay3 = 0x0800,
        SpecialDay4 = 0x1000,
        SpecialDay5 = 0x2000,
        SpecialDay6 = 0x4000
    }

    public enum TSFieldTypes
    {
        Int64 = 1,
        Datetime = 2,
        StringNum = 3,
        String = 4,
        Date = 5,
        Time = 6,
        Fingertemplate = 7
    }

    public enum TSAppReqStates
    {
        Unknown = -2,
        Failed = -1,
        BeforeWork = 0,
        /// <summary>
        ///Summierter Ausführungsstatus aller Subtask-Threads
        /// Wird ausgegeben, wenn Subtasks auf Ausführung warten 
        /// </summary>
        InSubTaskQueue = 1,

        /// <summary>
        /// Summierter Ausführungsstatus aller Subtask-Threads
        /// Wird ausgegeben, wenn mindestens ein Subtask bearbeitet wird (InProgress) bzw. aktiviert ist und auf Ausführung wartet (Scheduled)
        /// </summary>
        InProgress = 2,

        /// <summary>
        /// Summierter Ausführungsstatus aller Subtask-Threads
        /// Wird ausgegeben, wenn mindestens ein Subtask bearbeitet wird (InProgress) und Status Repeating hat (fehlerhafte Ausführung und Repeatingmodus eingeschaltet)
        /// </summary>
        Repeating = 4,

        /// <summary>
        /// Summierter Ausführungsstatus aller Subtask-Threads
        /// Wird ausgegeben, wenn keine Subtask vorhanden sind und die Aktion erfolgreich ausgeführt wurde
        /// Terminal sendet Status an Anwedung beim nächsten Abholen der Daten (DoRequest)
        /// </summary>
        Ready = 101,

        /// <summary>
        /// Summierter Ausführungsstatus aller Subtask-Threads
        /// Wird ausgegeben, wenn keine Subtask vorhanden sind und die Aktion fehlerhaft ausgeführt wurde
        /// Terminal sendet Status an Anwedung beim nächsten Abholen der Daten (DoRequest)
        /// </summary>
        ReadyWithErrors = 100,
        // states as the job tables store them: 0 new request, 1 sub-tasks made (InSubTaskQueue), 4 waiting for a retry (Repeating)
        HostRequest = BeforeWork,
        InQueue = BeforeWork,
        HostActive = InSubTaskQueue,
        Waiting = Repeating,
    }

    [Flags]
    public enum TSDeviceBaseTypes
    {
        TerminalHost = 1,

        AccessController = 2,

        Terminal = 4,
        CardReader = 8,
        Door = 16,
        DI = 32,
        DO = 64,

        Unknown = 128,
        ClosingDevice = 256,
        PhgReaderInterface = 512,
        Reader = 1024,
        WavenetReaderInterface = 2048,
    }

    public enum TSDeviceTypes
    {
        None = 0,

        Timi485 = 1,
        TimiUSB = 2,
        TimiLAN = 3,
        TimiWLAN = 4,
        [Obsolete("Veraltet. Bitte Timi2 kaufen.", false)]
        IT485 = 5,
        ITEmulation = 6,
        Teletime = 7,
        AC10 = 8,
        AC20 = 9,
        AC10EMA = 10,
        ReaderProx = 23,
        ReaderHitag = 36,
        ReaderMifare = 37,
        ReaderLegic = 25,
        ReaderSimonsVoss = 27,
        ReaderFingerprint = 32,
        DoorWithoutAcknowledgement = 33,
        DoorWithAcknowledgement = 34,
        [Obsolete("Veraltet. Bitte stattdessen 'AEMasterIVLAN' verwenden.", false)]
        AEMasterIVBasic = 40,
        [Obsolete("Veraltet. Bitte stattdessen 'PZEMasterIVLAN' verwenden.", false)]
        PZEMasterIVBasic = 41,
        AEMasterIVLAN = 42,
        PZEMasterIVLAN = 43,
        [Obsolete("Nicht mehr unterstützt", false)]
        ZKMasterIVLAN = 44,
        [Obsolete("Nicht mehr unterstützt", false)]
        ZKMasterIV = 47,
        MasterIV = 48,
        TimiStick = 50,
        TimiProLAN = 70,
        TimiProWLAN = 71,
        TimiProStick = 72,
        TimiPro485 = 73,
        TimiProUSB = 74,
        ReaderTSTMR33L = 75,
        DoorTSTMR33TM = 76,
        ReaderTSTMR33LTM = 77,
        DoorTSTMR33LTM = 78,
        ReaderPhg = 79,
        DoorIO = 80,
        DoorIOPhg = 81,
        ReaderIO = 82,
        ReaderIOPhg = 83,
        Timi2 = 84,
        Timi2485 = 85,
        Timi2LAN = 86,
        Timi2WLAN = 87,
        Timi2Stick = 88,
        Timi2MOBILE = 89,
        TimiPro = 90,
        TimiProMOBILE = 91,
        CTITC = 92,
        RENBETIXDataHub = 93,
        CTIKFS = 94,
        CTITC2 = 95,
        [Obsolete("Veraltet. Bitte stattdessen 'Karo' verwenden.", false)]
        Timi3 = 96,
        Standard = 97,
        CTIKFS2 = 98,
        RENBETIXKaro = 99,
        RENBETIXKaroTouch = 100,
        RENBETIXMobileApp = 101,
        RENBETIXWebApp = 102,
    }

    /// <summary>
    /// Bestimmung des im Display anzuzeigenden Dialoges
    /// </summary>
    public enum TSDialogTextModes
    {
        Default = 0,
        BeginEnd = 1,
        ActiveTextControl = 2,
    }
    [Flags]
    public enum TSDoorActions
    {
        Enable = 1,
        Disable = 2,
        Lock = 4,
        UnLock = 8,
        Alternating = UnLock
    }
    [Flags]
    public enum TSDoorModes
    {
        Opened = 1,
        Locked = 2
    }
    /// <summary>
    /// Bestimmung der Freigabevorgabe
    /// </summary>
    [Flags]
    public enum TSDoorOpenModes
    {
        None = 0,
        WithIDCardReader1 = 1,
        WithIDCardReader2 = 2,
        WithPIN = 4,
        WithComeKey = 8,
        WithGoKey = 16,
        WithSpecialKey = 32,
        WithoutKeyDisabled = 64,
        NoKeyForDoorOpen = None,
        WithComeGoKeys = WithComeKey | WithGoKey,
    }
    [Flags]
    public enum TSDoorOpeningModes
    {
        WithReader = 0,
        WithOutReader = 1
    }
    [Flags]
    public enum TSEventLogModes
    {
        None = 0,
        AccessControlSuccessful = 0x0001,
        AccessControlInvalidCard = 0x0002,
        AccessControlUnauthorizedCard = 0x0004,
        LogAllCards = 0x00008,
        DisclosurePresence = 0x0010,
    }
    [Flags]
    public enum TSGetLogMode
    {
        Statistcs = 1,
        GetValues = 2,
        Data = 4
    }
    [Flags]
    public enum TSGetOPModeFromDeviceActions
    {
        GetConnectState = 0x0001,
        GetTECount = 0x0002,
        GetIDCardCount = 0x0004,
        GetProfileCount = 0x0008,
        GetHolidayCount = 0x0010,
        GetFGCount = 0x0020,
        GetProjectsCount = 0x0040,
        GetRelaisState = 0x0080,
        GetDoorState = 0x0100,
        GetDoorOPMode = 0x0200,
        GetOPMode = 0x0400,
        GetSerialNumber = 0x0800,
        GetFirmwareVersion = 0x1000,
        GetTime = 0x2000,
        GetControllerType = 0x4000
    }
    public enum TSGetTEFromDeviceActions
    {
        Get = 1,
        GetForceAll = 2
    }
    [Flags]
    public enum TSHandlingErrorModes
    {
        NoWarningOnSequenceError = 0x0000,
        WarningOnSequenceError = 0x0001,
        SoundingBuzzAsErrorHint = 0x0002,
    }
    public enum TSInfoDisplayModes
    {
        Default = 0,
        WithComeKey = 1,
        ShowBalance = 2,
    }
    public enum TSKeyAssignmentModes
    {
        Default = 0,
        ChangeComeKeyGoKey = 1
    }
    [Flags]
    public enum TSKeylessEventRecordingModes
    {
        NoAutoKey = 0x0001,
        Access = 0x0002,
        AutoSequence = 0x0004,
        AutoBegin = 0x0008,
        AutoGoAfter24Hours = 0x0010,
        AutoGoMidnight = 0x0020
    }
    public enum TSListTypes
    {
        Unknown = 0,
        Terminal = 1,
        IdCard = 2
    }
    [Flags]
    public enum TSLockConfigDataModes
    {
        None = 0,
        SetTime = 1,
        DisabledDays = 2,
        SpecialDays = 4,
        PermanentOpenTime = 8,
        All = 0xFF
    }
    [Flags]
    public enum TSLockTransportDataModes
    {
        None = 0,
        LockCodes = 1,
        Blacklist = 2,
        Whitelist = 4,
        CompanyId = 8,
        All = 0xFF
    }
    [Flags]
    public enum TSLockWriteModes
    {
        WriteNoLockCodes = 0,
        WriteLockCodes = 1
    }
    [Flags]
    public enum TSLogCategories
    {
        SQL = 0x000000001,
        Device = 0x000000002,
        System = 0x000000004,
        Jobs = 0x000000008,
        Subtask = 0x000000010,
        AppReq = 0x000000020,
        WebService = 0x000000040,
        Businesslayer = 0x000000080,
        Persistencelayer = 0x000000100,

        Exception = 0x000010000,
        Error = 0x000020000,
        Message = 0x000040000,
        Debug = 0x000100000,
        Development = 0x000200000,
        DefaultAll = 0x0000FFFFF,
        None = 0,
    }
    [Flags]
    public enum TSPINModes
    {
        PinWithComeKey = 0x0001,
        PinWithGoKey = 0x0002,
        PinWithSpecialKey = 0x0004,
        PINDigits0 = 0x0008,
        PINDigits1 = 0x0010,
        PINDigits2 = 0x0020,
        CRCDigits0 = 0x0040,
        CRCDigits1 = 0x0080,
        Disabled = 0x0100,
        UseAlwaysCRC = 0x0200,
        TwoPinChipsAsPin = 0x0400,
        SixCRCForPin = 0x0800,
        FourCRCForPin = 0x1000,
        UseTwoPincodeLSB = 0x2000,
        UseTwoPincodeMSB = 0x4000,
    }
    public enum TSPriorities
    {
        Low = 10,
        High = 50,
        Now = 99,
        Highest = 110
    }
    [Flags]
    public enum TSProjectNumberMode
    {
        Come = 1,
        Go = 2,
        DisableOfficial = 4,
        DisableSelect = 8
    }
    public enum TSRtsMode
    {
        RtsOff = 0,
        RtsOn = 1
    }
    public enum TSSchedulerJobs
    {
        GetTEFromDevice,
        SetIDCardsToDevice,
        SetHardwareDefToDevice
    }
    public enum TSSetDataModes
    {
        UpdateOnly = 0,
        DeleteBeforeUpdate = 1,
        Delete = 2
    }
    [Flags]
    public enum TSSetHardwareDefToDeviceActions
    {
        CompleteNormal = 1,
        SendAllCards = 2,
        Reset = 4,
        SetTime = 8,
        // names of the same bits used by the ITX device and the sub-task handler
        CopyHardwareParaToTerminal = CompleteNormal,
        TransferIDCardsFromDB = SendAllCards,
        ResetTerminal = Reset,
    }
    [Flags]
    public enum TSSetIDCardToDeviceModes
    {
        AllCards = 0x0001,
        UpdatedCards = 0x0002,
        CardsWithChangedValidity = 0x0004,
        CardsWithChangedPresence = 0x0008,
        ChangedUpdated = UpdatedCards,
        ChangedValidity = CardsWithChangedValidity,
        ChangedPresence = CardsWithChangedPresence,
        IDCardsDeleteAll = 0x0010,
        UseIdCardFile = 0x0020,
    }
    public enum TSSummerTimeChangeModes
    {
        None = 0x0000,
        MarchToOct = 0x0001,
        DLSTLocal = 0x0002,
    }

    public enum TSTGroup
    {
        None = 0,
        TGroup1 = 1,
        TGroup2 = 2,
        TGroup3 = 3,
        TGroup4 = 4,
        TGroup5 = 5,
        TGroup6 = 6,
        TGroup7 = 7,
        TGroup8 = 8,
        TGroup9 = 9,
        TGroup10 = 10,
        TGroup11 = 11,
        TGroup12 = 12,
        TGroup13 = 13,
        TGroup14 = 14,
        TGroup15 = 15,
        TGroup16 = 16,
        TGroup17 = 17,
        TGroup18 = 18,
        TGroup19 = 19,
        TGroup20 = 20,
        TGroup21 = 21,
        TGroup22 = 22,
        TGroup23 = 23,
        TGroup24 = 24,
        TGroup25 = 25,
        TGroup26 = 26,
        TGroup27 = 27,
        TGroup28 = 28,
        TGroup29 = 29,
        TGroup30 = 30,
        TGroup31 = 31,
        TGroup32 = 32,
        TGroup33 = 33,
        TGroup34 = 34,
        TGroup35 = 35,
        TGroup36 = 36,
        TGroup37 = 37,
        TGroup38 = 38,
        TGroup39 = 39,
        TGroup40 = 40,
        TGroup41 = 41,
        TGroup42 = 42,
        TGroup43 = 43,
        TGroup44 = 44,
        TGroup45 = 45,
        TGroup46 = 46,
        TGroup47 = 47,
        TGroup48 = 48,
        TGroup49 = 49,
        TGroup50 = 50,
        TGroup51 = 51,
        TGroup52 = 52,
        TGroup53 = 53,
        TGroup54 = 54,
        TGroup55 = 55,
        TGroup56 = 56,
        TGroup57 = 57,
        TGroup58 = 58,
        TGroup59 = 59,
        TGroup60 = 60,
        TGroup61 = 61,
        TGroup62 = 62,
        TGroup63 = 63,
    }

    [Flags]
    public enum TSTGroupList: long
    {
        None = 0,
        TGroup1 = 1,
        TGroup2 = 2,
        TGroup3 = 4,
        TGroup4 = 8,
        TGroup5 = 16,
        TGroup6 = 32,
        TGroup7 = 64,
        TGroup8 = 128,
        TGroup9 = 256,
        TGroup10 = 512,
        TGroup11 = 1024,
        TGroup12 = 2048,
        TGroup13 = 4096,
        TGroup14 = 8192,
        TGroup15 = 16384,
        TGroup16 = 32768,
        TGroup17 = 65536,
        TGroup18 = 131072,
        TGroup19 = 262144,
        TGroup20 = 524288,
        TGroup21 = 1048576,
        TGroup22 = 2097152,
        TGroup23 = 4194304,
        TGroup24 = 8388608,
        TGroup25 = 16777216,
        TGroup26 = 33554432,
        TGroup27 = 67108864,
        TGroup28 = 134217728,
        TGroup29 = 268435456,
        TGroup30 = 536870912,
        TGroup31 = 1073741824,
        TGroup32 = 2147483648,
        TGroup33 = 4294967296,
        TGroup34 = 8589934592,
        TGroup35 = 17179869184,
        TGroup36 = 34359738368,
        TGroup37 = 68719476736,
        TGroup38 = 137438953472,
        TGroup39 = 274877906944,
        TGroup40 = 549755813888,
        TGroup41 = 1099511627776,
        TGroup42 = 2199023255552,
        TGroup43 = 4398046511104,
        TGroup44 = 8796093022208,
        TGroup45 = 17592186044416,
        TGroup46 = 35184372088832,
        TGroup47 = 70368744177664,
        TGroup48 = 140737488355328,
        TGroup49 = 281474976710656,
        TGroup50 = 562949953421312,
        TGroup51 = 1125899906842624,
        TGroup52 = 2251799813685248,
        TGroup53 = 4503599627370496,
        TGroup54 = 9007199254740992,
        TGroup55 = 18014398509481984,
        TGroup56 = 36028797018963968,
        TGroup57 = 72057594037927936,
        TGroup58 = 144115188075855872,
        TGroup59 = 288230376151711744,
        TGroup60 = 576460752303423488,
        TGroup61 = 1152921504606846976,
        TGroup62 = 2305843009213693952,
        TGroup63 = 4611686018427387904,

        TGroup_1_to_16 = TGroup1 | TGroup2 | TGroup3 | TGroup4 | TGroup5 | TGroup6 | TGroup7 | TGroup8 | TGroup9 | TGroup10 | TGroup11 | TGroup12 | TGroup13 | TGroup14 | TGroup15 | TGroup16,

        All = TGroup_1_to_16 | TGroup17 | TGroup18 | TGroup19 | TGroup20 | TGroup21 | TGroup22 | TGroup23 | TGroup24 | TGroup25 | TGroup26 | TGroup27 | TGroup28 | TGroup29 | TGroup30 | 
            TGroup31 | TGroup32 | TGroup33 | TGroup34 | TGroup35 | TGroup36 | TGroup37 | TGroup38 | TGroup39 | TGroup40 | TGroup41 | TGroup42 | TGroup43 | TGroup44 | TGroup45 | TGroup46 | 
            TGroup47 | TGroup48 | TGroup49 | TGroup50 | TGroup51 | TGroup52 | TGroup53 | TGroup54 | TGroup55 | TGroup56 | TGroup57 | TGroup58 | TGroup59 | TGroup60 | TGroup61 | TGroup62 | TGroup63
    }

    public enum TSTGroupType
    {
        MinVal = (int)TSTGroup.None,
        MaxVal = (int)TSTGroup.TGroup32
    }
    public enum TSTerminalBaseTypes
    {
        None = 0,

        /// <summary>
        /// Stand alone Zeiterfassungsgerät Typ: Timi der Firma RENBETIX-Systems
        /// </summary>
        Timi = 1,

        /// <summary>
        /// Stand alone Zeiterfassungsgerät Typ: Timi2 der Firma RENBETIX-Systems
        /// </summary>
        IT = 2,

        /// <summary>
        /// Zugangskontrollgerät der Firma RENBETIX-Systems
        /// Basistype für AC10, AC20, AC10EMA + PZE/AEMasterIV-IVO
        /// </summary>
        ACX = 3,

        /// <summary>
        /// Zutrittleser der Firma RENBETIX-Systems 
        /// </summary>
        AE = 4,

        /// <summary>
        /// Zeiterfassungsgerät Typ: Teletime der Firma Siemens
        /// </summary>
        TT = 5,

        MasterIV = 7,

        /// <summary>
        /// Zeiterfassungsgerät Typ: TimeCenter2 der Firma RENBETIX Systems
        /// </summary>
        TC = 8,

        /// <summary>
        /// DataHub der Firma RENBETIX Systems
        /// </summary>
        DataHub = 9,

        /// <summary>
        /// TargetMatch LockSystem-API
        /// </summary>
        LockSystem = 10,

        /// <summary>
        /// DeviceType Karo
        /// </summary>
        Karo = 11,

        /// <summary>
        /// Gerätetyp "App"
        /// </summary>
        App = 12
    }

    [Flags]
    public enum TSTerminalConnectionTypes
    {
        [XmlEnum]
        IP = 1,
        [XmlEnum]
        ComPort = 2,
        [XmlEnum]
        RS485 = 4,
        [XmlEnum]
        Modem = 8,
        [XmlEnum]
        File = 16,
        [XmlEnum]
        Offline = 32,
        [XmlEnum]
        RS232 = 64,
        [XmlEnum]
        Internal = 128,

        /// <summary>
        /// TService Professional &lt;= V5.x 
        /// </summary>
        [XmlEnum]
        [Obsolete]
        MySqlDb = 256,

        // dynamisch TCP-Port
        [XmlEnum] Http = 512,

        // Basic-Standard-Port 443
        [XmlEnum] Https = 1024,

        [XmlEnum] TService = 2048,

        [XmlEnum] Cloudtime = 4096,
        [XmlEnum] Pelnetor = 8192,
    }

    [Flags]
    public enum TSTerminalOperationModes
    {
        On = 1,
        Off = 2,
        OnLine = 4,
        Offline = 8,
    }

    public enum TSTerminalProtocols
    {
        None = 0,

        /// <summary>
        /// Instabus-Protokoll zur Kommunikation der Gerätebetriebsarten 
        /// Zeiterfassung der Firma RENBETIX-Systems
        /// </summary>
        ITX = 1,

        /// <summary>
        /// Instabus-Protokoll zur Kommunikation der Gerätebetriebsarten
        /// Zugangskontrolle der Firma RENBETIX-Systems
        /// </summary>
        ACX = 2,

        /// <summary>
        /// PTU/Tele/Scrambler Instabus-Protokoll zur Datenübertragung an den Feldinterfacecontroller (FIC) DFC-ZK
        /// Zutrittssteuerung noiris term+ der Firma RENBETIX-Systems
        /// </summary>
        DFC = 3,

        /// <summary>
        /// Comtime2-Protokoll zur Kommunikation der Gerätebetriebsart 
        /// Zeiterfassung Teletime der Firma Siemens
        /// </summary>
        TTS = 4,

        /// <summary>
        /// Instabus-Protokoll des ATG-Interfacecontroller (New Generation)
        /// der Zeiterfassungsterminal- und der Zugangssteuerungsaufsatzmodule 
        /// der Firma Getec/ige84 (Deprecated, nicht mehr verwendet)
        /// </summary>
        ATG = 5,

        /// <summary>
        /// Statisches Telegramm zur Datenübertragung an den Feldinterfacecontroller (FIC) TCX
        /// Zeiterfassungsterminals TC5500, SC8500 und TC6500 der Firma Getec/ige84
        /// </summary>
        TCX = 6,

        DCF = 7
    }
    public enum TSTimeUnit
    {
        Unknown = 0,
        Day = 1,
        HourMinute = 2,
        HourHundred = 3
    }
    [Flags]
    public enum TSUpdateEffectModes
    {
        None = 0,
        Validity = 1,
        Presence = 2,
        AccessControl = 4,
        AccountInfo = 8,
        LockSystem = 16,
        AnwesenheitAusTe = 32,
        ValidityAtime = 64,
    }
    public enum TerminalBaseSnrInfo
    {
        MasterIV = -2,

        Timi = -1,

        /// <summary>
        /// Undefiniert: Defaultwert aus DB verwenden
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Zeiterfassungsterminal Typ: Timi2 der Firma RENBETIX-Systems
        /// </summary>
        TimiPro = 1,

        /// <summary>
        /// Zeiterfassungsterminal Typ: Timi2 der Firma RENBETIX-Systems
        /// </summary>
        Timi2 = 2,

        /// <summary>
        /// Zugangskontroller Typ: AC10 der Firma RENBETIX-Systems
        /// </summary>
        AC10 = 3,

        /// <summary>
        /// Zugangskontroller Typ: AC20 der Firma RENBETIX-Systems
        /// </summary>
        AC20 = 4,

        /// <summary>
        /// Zeiterfassungsterminal Typ: Teletime der Firma Siemens
        /// </summary>
        Teletime = 5,

        /// <summary>
        /// DataHub-System der Firma RENBETIX-Systems
        /// </summary>
        CTITC = 6,

        /// <summary>
        /// Zutrittkontrollsytem Typ: AEMasterIV der Firma RENBETIX-Systems
        /// </summary>
        AEMasterIV = 7,

        /// <summary>
        /// Zutrittkontrollsytem Typ: ZKMasterIV (PZEMasterIV) der Firma RENBETIX-Systems
        /// </summary>
        ZKMasterIV = 8,

        /// <summary>
        /// DataHub-System der Firma RENBETIX-Systems
        /// </summary>
        CTIDATAHUB = 9,

        /// <summary>
        /// Zutrittkontrollsytem noiris term+ der Firma RENBETIX-Systems
        /// </summary>
        CTIKFS = 10,

        /// <summary>
        /// DataHub-System der Firma RENBETIX-Systems
        /// </summary>
        CTITC2 = 11,

        /// <summary>
        /// Zeiterfassungsterminal der Firma RENBETIX-Systems
        /// </summary>
        Timi3 = 12,

        /// <summary>
        /// Zutrittkontrollsytem noiris term+ der Firma RENBETIX-Systems
        /// </summary>
        CTIKFS2 = 13,

        /// <summary>
        /// Zeiterfassungsterminal Typ: Karo der Firma RENBETIX-Systems
        /// </summary>
        Karo = 14,

        /// <summary>
        /// Gerätetyp "App" der Firma RENBETIX-Systems
        /// </summary>
        App = 15
    }
    public enum TerminalCommunicationSnrInfo
    {
        /// <summary>
        /// Undefiniert: Defaultwert aus DB verwenden
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Lan
        /// </summary>
        Lan = 1,

        /// <summary>
        /// Wlan
        /// </summary>
        WLan = 2,

        /// <summary>
        /// Poe
        /// </summary>
        Poe = 3,

        /// <summary>
        /// Stick
        /// </summary>
        Stick = 4,

        /// <summary>
        /// Modem, M2M-Option
        /// </summary>
        Gprs = 5,
        
        /// <summary>
        /// Modem, M2M-Option, veraltet
        /// </summary>
        [Obsolete("veraltet")] Old = 6,

        /// <summary>
        /// Usb
        /// </summary>
        [Obsolete("abgekündigt")]
        Usb = 7,

        /// <summary>
        /// Rs485
        /// </summary>
        Rs485 = 8,

        /// <summary>
        /// Schaltschrank zur Mitversorgung einer weiteren Clientanwendung 
        /// parallel zu der bereitgestellten TCPIP-Schnittstelle
        /// </summary>
        Reserved = 9
    }
    public enum TerminalReaderSnrInfo
    {
        /// <summary>
        /// Undefiniert: Defaultwert aus DB verwenden
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Indala-Ausleser
        /// </summary>
        Prox = 1,

        /// <summary>
        /// Hitag- und Mifare-Ausleser (Id)
        /// </summary>
        Hitag = 2,

        /// <summary>
        /// Hitag2- und Mifare-Ausleser (Cryptoleser)
        /// </summary>
        Hitag2 = 3,

        /// <summary>
        /// Mifare-Ausleser
        /// Mifare-Ausleser mit Crypto, Mifare-Ausleser mit AES-Cryptographie
        /// </summary>
        Mifare = 4,

        /// <summary>
        /// Legic-Ausleser
        /// </summary>
        Legic = 5,

        /// <summary>
        /// Simons-Voss 125kHz-Ausleser
        /// </summary>
        SimonsVossG1 = 6,

        /// <summary>
        /// Simons-Voss 13,56MHz-Ausleser
        /// </summary>
        SimonsVossG2 = 7,

        /// <summary>
        /// Leser mit Wiegand-Schnittstelle
        /// </summary>
        Wiegand = 8,

        /// <summary>
        /// Leser mit Clock-Data Schnittstelle
        /// </summary>
        ClockData = 9
    }
}
