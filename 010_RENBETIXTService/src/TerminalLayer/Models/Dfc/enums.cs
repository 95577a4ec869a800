/*
 * Enums for the DFC terminal layer: call results, a flag set of actions, module state codes,
 * booking types, results of reading and acknowledging records, port types, output control values
 * and structure names.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    /// <summary>
    /// Error is 0, so a DFCResult left at its default value reads as Error.
    /// </summary>
    internal enum DFCResult
    {
        Error = 0,
        Ok = 1
    }

    /// <summary>
    /// Bit values combine by OR, e.g. GetTe | SetTime gives 9.
    /// </summary>
    [Flags]
    internal enum DFCActions
    {
        GetTe = 1,
        SetDeviceData = 2,
        SetIDCards = 4,
        SetTime = 8,
        Reset = 16,
    }

    /// <summary>
    /// Codes fall into ranges: 0 to 11 module start-up, 20 to 35 access results, 40 to 75 digital
    /// inputs and outputs, 100 to 103 access-control conditions. The 100 block is declared before
    /// the 40 block, and values such as 1, 2 and 12 to 19 have no member.
    /// </summary>
    internal enum DFCZK2StateTypes
    {
        InitModuleOk = 0,
        InitModuleNotListed = 3,
        InitModuleNotInBus = 4,
        InitModuleWrongEncryptionPwd = 5,
        InitModuleWrongLoginPwd = 6,
        InitModuleWrongReaderType = 7,
        InitModuleErrorConfiguration = 8,
        InitModuleNotFound = 9,
        InitPhgCryptKeyChanged = 10,
        InitPhgCryptKeyNotChanged = 11,

        AccessGranted = 20,
        AccessCardNotListed = 21,
        AccessCardDisabled = 22,
        AccessCardInvalid = 23,
        AccessAreazoneNotListed = 24,
        AccessDeniedTime = 25,
        AccessPinExpected = 26,
        AccessPinInvalid = 27,
        AccessPinWithMenace = 28,
        AccessPinAccepted = 29,
        AccessMasterPinAccepted = 30,
        AccessPinTimeoutExceeded = 31,
        AccessCardGeneralAccess = 32,
        AccessPinOnlyOk = 33,
        AccessCardOnline = 34,
        AccessPinOnline = 35,

        AccessControlDisabled = 100,
        AccessControlBusy = 101,
        AccessControlMissingData = 102,
        AccessErrorBus = 103,

        DigitalOut1Low = 40,
        DigitalOut1High = 41,
        DigitalOut1Trigger = 42,
        DigitalOut2Low = 43,
        DigitalOut2High = 44,
        DigitalOut2Trigger = 45,
        DigitalIn1Low = 60,
        DigitalIn1High = 61,
        DigitalIn2Low = 62,
        DigitalIn2High = 63,
        DigitalIn3Low = 64,
        DigitalIn3High = 65,
        DigitalIn3Broken = 66,
        DigitalIn3Shorting = 67,
        DigitalIn1ReaderLow = 70,
        DigitalIn1ReaderHigh = 71,
        DigitalIn2ReaderLow = 72,
        DigitalIn2ReaderHigh = 73,
        DigitalInSabotageDeviceOk = 74,
        DigitalInSabotageDeviceManipulated = 75
    }

    /// <summary>
    /// Uses the same numbers as TEventTypes from Come to EndWithExtended, but without [Flags]. A
    /// combination such as Come | BreakEnd = 33 therefore prints as "33" from ToString instead of
    /// as member names.
    /// </summary>
    internal enum DFCTEventTypes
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
        EndWithExtended = 16384
    }

    /// <summary>
    /// Error is negative and 0 means no acknowledgement is needed. Values 1 to 4 pair online and
    /// offline with their repeated variants, numbered as in DFCGetRecordResult, where 0 is Eof.
    /// </summary>
    internal enum DFCAckRecordResult
    {
        Error = -1,
        NoAckNeeded = 0,
        AckOnline = 1,
        AckOnlineRepeated = 2,
        AckOffline = 3,
        AckOfflineRepeated = 4
    }

    internal enum DFCGetRecordResult
    {
        Error = -1,
        Eof = 0,
        ReadOnline = 1,
        ReadOnlineRepeated = 2,
        ReadOffline = 3,
        ReadOfflineRepeated = 4
    }

    /// <summary>
    /// Values are not in declared order. The obsolete Wireless keeps the value 2, and naming it
    /// gives only a compiler warning.
    /// </summary>
    internal enum DFCPortType
    {
        None = 0,
        Serial = 1,
        IPSocket = 3,
        [Obsolete("nicht mehr unterstützt")] Wireless = 2,
        SerialAuto = 4
    }

    public enum DFCTypeModuleAction
    {
        Off = 0,
        On = 1,
        Alternating = 2
    }

    /// <summary>
    /// Components combine by OR, e.g. Buzzer | LEDRed gives 5.
    /// </summary>
    [Flags]
    public enum DFCMaskModuleComponent
    {
        None = 0,
        Buzzer = 1,
        LEDGreen = 2,
        LEDRed = 4,
        Relais1 = 8,
        Relais2 = 16
    }
    /// <summary>
    /// Members have no explicit values, so they are numbered 0 to 13 in declared order; inserting
    /// or moving one shifts every later number.
    /// </summary>
    public enum DFCStructureNames
    {
        TE_AE4,
        TE_ZK4,

        Reader,
        Identification,
        Location,
        Time,
        Holiday,

        Event,
        Action,

        IDCards,

        InfoSelectList,
        FGSelectList,
        ACCESS,
        Terminals,
    }
}
