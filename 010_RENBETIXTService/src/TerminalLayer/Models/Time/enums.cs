/*
 * Enums for the ITX terminal layer: action flags, protocol command numbers, log, ping and port
 * modes, and booking type codes.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    /// <summary>
    /// Bit values combine by OR, e.g. SetTime | SendIDCards gives 6.
    /// </summary>
    [Flags]
    public enum ITXActions
    {
        Reset = 1,
        SetTime = 2,
        SendIDCards = 4,
        Get1TE = 8,
        SendBaseData = 16,

        //TE
        GetTECount = 32,
        DeleteTE = 64,
        UndeleteTE = 128,

        GetVersion = 256,
        GetRamData = 512
    }

    /// <summary>
    /// Members are not in numeric order: CMD_RESET (17) is declared before CMD_TIME (16).
    /// </summary>
    public enum ITXCmd
    {
        CMD_SYNC = 0,
        CMD_RESET = 17,
        CMD_TIME = 16,
        CMD_SALDO_ID = 32,
        CMD_VREC = 48,              // Read TE From Device
        CMD_STATE = 64,
        CMD_VREC_COUNT = 80,        // Get TE Count From Device
        CMD_VREC_DELETE = 96,       // Delete TE In Device
        CMD_VREC_UNDELETE = 112,    // Undelete TE In Device
        CMD_RDRAM = 128,            // Read Version From Device
        CMD_ACK = 144,
        CMD_GETINFO = 176            // für IT2+PCI
    }

    /// <summary>
    /// The enum is not marked [Flags], yet LogWithoutConsoleOutput (3) contains the bit 1 of
    /// LogOnly.
    /// </summary>
    public enum ITXLogMode
    {
        None = 0,
        LogOnly = 1,
        LogWithoutConsoleOutput = 3
    }
    public enum ITXPingTypes
    {
        None = 0,
        RawSockets = 1,
        ICMP = 2
    }

       public enum ITXPortType
    {
        Serial232 = 0,
        Serial = 1,
        SerialPCI = 2,
        SerialModem = 3,
        IPSocket = 4
    }

    /// <summary>
    /// Each value is a single code, not a bit. Come, Go, ComeOfficially and GoOfficially are 48
    /// (AccessControlOld) plus 1, 2, 4 and 8, while the PIN variants run from 65 to 68.
    /// </summary>
    internal enum ITXTEventTypes
    {
        Other = 32,
        AccessControlOld = 48,
        Come = 49,
        Go = 50,
        ComeOfficially = 52,
        GoOfficially = 56,

        ComeWithPin = 65,
        GoWithPin = 66,
        ComeOfficiallyWithPin = 67,
        GoOfficiallyWithPin = 68,

        AccessControl = 69,
        ComeAndAccessControl = 70,
        GoAndAccessControl = 71,
        ComeOfficiallyAndAccessControl = 73,
        GoOfficiallyAndAccessControl = 77,

        ComeWithPinAndAccessControl = 86,
        GoWithPinAndAccessControl = 87,
        ComeOfficiallyWithPinAndAccessControl = 88,
        GoOfficiallyWithPinAndAccessControl = 89,

        DebugLog = 90
    }
}
