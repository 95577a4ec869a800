/*
 * Flag and code enums for the access terminal protocol: event flags, device-data bits, actions to
 * run, command codes, and port, ping and log modes.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
    /// <summary>
    /// Each member is one bit, so one raw event value can carry several; Door1 with CardUnknown is
    /// 0b_01000001, which is 65.
    /// </summary>
    [Flags]
    internal enum ACXTEventTypes
    {
        Door1 = 0b_00000001,
        Door2 = 0b_00000010,
        Door3 = 0b_00000100,
        Reader1 = 0b_00001000,
        Reader2 = 0b_00010000,
        AlertCodeEntered = 0b_00100000,
        CardUnknown = 0b_01000000,
        CardNotAuthorized = 0b_10000000,
        AlertDoorOpenTooLong = 0b_100000000,
        AlertOffUnblocking = 0b_1000000000,
        AlertDoorOpenedUnauthorized = 0b_10000000000,
        AlertOffDoorClosed = 0b_100000000000
    }

    /// <summary>
    /// Members are named by bit position, and bits 3, 8 and 11 have no member; Bit9, for example,
    /// is 512.
    /// </summary>
    [Flags]
    internal enum BitDeviceData
    {
        Bit0 = 0b_00000000_00000001,
        Bit1 = 0b_00000000_00000010,
        Bit2 = 0b_00000000_00000100,
        Bit4 = 0b_00000000_00010000,
        Bit5 = 0b_00000000_00100000,
        Bit6 = 0b_00000000_01000000,
        Bit7 = 0b_00000000_10000000,
        Bit9 = 0b_00000010_00000000,
        Bit10 = 0b_00000100_00000000,
        Bit12 = 0b_00010000_00000000,
        Bit13 = 0b_00100000_00000000,
        Bit14 = 0b_01000000_00000000,
        Bit15 = 0b_10000000_00000000
    }

    /// <summary>
    /// Actions combine as flags; GetTe with SetTime gives 33, and Reset is bit 8, which is 256.
    /// </summary>
    [Flags]
    public enum ACXActions
    {
        GetTe = 0b_00000000_00000001,
        SetHolidays = 0b_00000000_00000010,
        SetDeviceData = 0b_00000000_00000100,
        SetIDCards = 0b_00000000_00001000,
        SetProfiles = 0b_00000000_00010000,
        SetTime = 0b_00000000_00100000,
        SetDoorProfil = 0b_00000000_01000000,
        SetDaylightSavingTime = 0b_00000000_10000000,
        Reset = 0b_00000001_00000000
    }

    /// <summary>
    /// Each member carries an explicit code, so casting a received number to this type finds the
    /// member by value.
    /// </summary>
    public enum ACXCmd
    {
        SCMD_ACK = 3,
        SCMD_REQ_BUCH = 5,
        SCMD_CLEAR_BUCH = 6,
        SCMD_REQ_ANZ_BUCH = 10,
        SCMD_SEND_ANZ_BUCH = 12,
        SCMD_SEND_BUCH = 15,
        SCMD_REQ_ANZ_FEIERTAGSBLOECKE = 17,
        SCMD_SEND_ANZ_FEIERTAGSBLOECKE = 18,
        SCMD_REQ_FEIERTAG = 20,
        SCMD_SEND_FEIERTAG = 23,
        SCMD_REQ_GERAETEDATA = 24,
        SCMD_SEND_GERAETEDATA = 27,
        SCMD_NAK = 36,
        SCMD_NUM_NA = 39,
        SCMD_REQ_ANZ_KARTEN = 46,
        SCMD_SEND_ANZ_KARTEN = 48,
        SCMD_CLEAR_KARTEN = 48,
        SCMD_REQ_KARTE = 51,
        SCMD_SEND_KARTE = 53,
        SCMD_REQ_ANZ_PROFILE = 54,
        SCMD_SEND_ANZ_PROFILE = 57,
        SCMD_REQ_PROFIL = 58,
        SCMD_SEND_PROFIL = 60,
        SCMD_REQ_TIME = 63,
        SCMD_SEND_TIME = 65,
        SCMD_REQ_ANZ_TUEREN = 66,
        SCMD_SEND_ANZ_TUEREN = 68,
        SCMD_REQ_TUERPROFIL = 71,
        SCMD_SEND_TUERPROFIL = 72,
        SCMD_REQ_VERSION = 75,
        SCMD_SEND_VERSION = 77,
        SCMD_CLEAR_SWUMSCHALTUNG = 90,
        SCMD_SEND_SWUMSCHALTUNG = 92,
        SCMD_SEND_BEZUGSJAHR_FT = 95,
        SCMD_REQ_BEZUGSJAHR_FT = 96,
        SCMD_SEND_KARTENPARAMETER = 99,
        SCMD_SEND_ZEITLINIE = 101
    }

    /// <summary>
    /// None is zero, the value an unset field of this type holds.
    /// </summary>
    internal enum ACXPortType
    {
        None,
        Serial,
        SerialPCI,
        SerialModem,
        IPSocket
    }

    internal enum ACXPingTypes
    {
        None,
        RawSockets,
        ICMP
    }

    public enum ACXLogMode
    {
        None, // kein log schreiben
        LogOnly, // mit loggen
        LogAndDebug, // mit loggen und debug ausgaben
        LogAndDebugLogWithoutConsole, // mit debug ausgabe und log aber nicht auf der Console ausgeben
    }
}
