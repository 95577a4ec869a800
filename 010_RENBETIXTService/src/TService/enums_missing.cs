// TService enums the terminal layer uses besides enums_xml.cs. Bits that meet another enum in one job parameter or
// table column carry that enum's value (named in the comment); the rest are numbered in order.
using System;

namespace TService
{
    public enum JobSubCommands { None = 0, SetDisplay = 1 }

    // Terminals.ConnectionType bits (TSTerminalConnectionTypes)
    [Flags]
    public enum TSConnectionMode { TCPIP = 1, Serial = 2, Modem = 8 }

    [Flags]
    public enum TSConnectionTypes { IPSocket = 1, Serial = 2, RS485 = 4 }

    // ITX SetHardwareDefToDeviceActions bits (TSSetHardwareDefToDeviceActions: 1 base data, 8 time)
    [Flags]
    public enum TSDeviceActionSet { KomSetBaseDef = 1, KomSetStamp = 8, KomSetTemplates = 16 }

    // DeviceAction of an ITX/TTS SetToDevice sub-task (ITXDevice tests TSSetHardwareDefToDeviceActions bits, TTSDevice
    // TSTerminalActions bits: the display text goes with the base data, SendBase)
    [Flags]
    public enum TSDeviceActions { LoadDefaultSettings = 1, SetTime = 8, LoadDspTemplate = 16, ChangeMessage = 4 }

    // ACX SetHardwareDefToDeviceActions bits (2 = cards as in TSDeviceData)
    [Flags]
    public enum TSHardwareDefActionSet { SetAllCard = 1, SetIDCards = 2, WriteTSDataToDevice2 = 4, SetPresence = 16 }

    // presence state = TEventTypes bits of the last booking
    [Flags]
    public enum TSPresences
    {
        WorkTimeAllowed = 1, WorkTimeNotAllowed = 2, OvertimeAllowed = 4, OvertimeNotAllowed = 8,
        BreakTimeNotAllowed = 16, BreakTimeAllowed = 32
    }

    // DeviceAction bits of an ACX SetToDevice sub-task
    [Flags]
    public enum TSSetToDeviceActions
    {
        ResetTerminal = 1, SynchronizeTime = 2, SendBaseData = 4, SendAccessProfiles = 8, SendDoorProfiles = 16,
        SendHolidays = 32, SetSummerWinterTimeSwitch = 64, DeleteIDCards = 128
    }

    // DeviceAction bits of a DFC SetToDevice sub-task (TSSetHardwareDefToDeviceActions: 1 base data, 4 reset, 8 time)
    [Flags]
    public enum TSSttdActions { SendHWMakeDef = 1, DoReset = 4, SendTime = 8 }

    // TE.TEStorageState (TEStorageStates)
    public enum TSTEStorage { SavedInDB = 3, Ignored = 6 }

    public enum TSTEStorageStates { TeNotParsed = 1, TeParsedAndConfirmed = 3 }

    public enum TSTEStructureFieldType { FieldTypeInt = 1, FieldTypeTETime = 2, FieldTypeString = 4 }

    // TE.TEventType of status and marker events (TEventTypes: 256 access control, 512 device event, 4096 other)
    public enum TSTEVENTTYPE
    {
        RTE_MDU_ERM = 256, RTE_MDU_FA_STATUS = 513, RTE_RM_FA_STATUS = 514, RTE_RM_ANTIPASSBACK_STATUS = 515, RTE_NO_LICENCE = 4096
    }

    // DeviceAction bits of an ACX/TTS SetToDevice sub-task (1 reset, 2 time, 4 base data, 128 clear cards as in
    // TSSetToDeviceActions; the terminal settings and presence go with the ACX device data, SendBase)
    [Flags]
    public enum TSTerminalActions
    {
        Reset = 1, SoftReset = Reset, SetTime = 2, Sync = SetTime, Syncronize = SetTime, SendBase = 4, SetAllCard = 128,
        GetState = 256, SetTerminalCounter = SendBase, SetBDEMode = SendBase, AutoPresenceControl = SendBase, SetPresence = SendBase
    }

    // Presence.PresenceSourceType (PresenceSourceType.TSTerminalLegacy)
    public enum TsPresenceSourceStates { PresenceByTerminalFirmware = 1 }
}

namespace RENBETIX.TService.BusinessLayer.Types
{
    // Doors.DoorOpeningMode (TSDoorOpeningModes.WithReader)
    public enum TDOORLOCKMODE { dmZK = 0 }

    [Flags]
    public enum TEVENTLOGMODE { normal = 0, alarms = 1, includes = 2 }

    public enum TEVENT_TYPE
    {
        tDEFAULT, tOUTBUTTON, tFAKEOUTDENY, tFAKEIN, tDOOR_OPENED, tDOOR_OPENED_INVALID, tDOOR_LOCKED, tDOOR_BLOCKED, tDOOR_BLOCKED_INVALID
    }
}

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
    // answer codes of ACX_KOMM: 0 = telegram sent (SendeTele), else the answer's command code (ACXCmd)
    public enum ACXRetCode
    {
        RET_UNKNOWN = -1, RET_OK = 0, RET_CODE_OK = 3, RET_BEFEHL_ABGEARBEITET = 3, RET_ANZ_BUCH = 12, RET_ANZ_FEIERTAGSBLOECKE = 18,
        RET_FEIERTAG = 23, RET_GERAETEDATA = 27, RET_EOF = 39, RET_ANZ_KARTEN = 48, RET_KARTE = 53, RET_ANZ_PROFILE = 57,
        RET_PROFIL = 60, RET_TIME = 65, RET_ANZ_TUEREN = 68, RET_TUERPROFIL = 72, RET_VERSION = 77, RET_BEZUGSJAHR_FT = 95
    }
}

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    // field types of a DFC list structure
    public enum FieldDataTypes { Char = 0, Integra = 1, Date = 2, Binary = 3 }
}

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    // ITX commands of a stick file (ITXCmd where one exists)
    public enum ITXFunctionCode
    {
        ResetTerminal = 17, SendIDCard = 32, PutNextTerminalEvent = 48, DeleteTerminalEvent = 96, UnDeleteTerminalEvent = 112, SendBaseData = 160
    }
}
