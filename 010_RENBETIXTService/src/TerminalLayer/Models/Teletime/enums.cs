/*
 * Enums for the Teletime terminal layer: action flags, command numbers and booking types.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    [Flags]
    public enum TTSActions
    {
        GetTe = 1,
        SendBaseData = 2,
        SetIDCards = 4,
        SetTime = 8,
        Reset = 16
    }

    public enum TTSCmd
    {
        GibStatus = 1,
        SendeKarten = (int)(GibStatus + 1),
        GibKarten = (int)(SendeKarten + 1),
        GibBuchungen = (int)(GibKarten + 1),
        EntlöscheBuchungen = (int)(GibBuchungen + 1),
        LöscheBuchungen = (int)(EntlöscheBuchungen +1)
    }

    /// <summary>
    /// Implicit values run from 0 to 9 in declared order and are not bits: Go is 4 here but 2 in
    /// TEventTypes.
    /// </summary>
    internal enum TTSTEventTypes
    {
        Unkown = 0,
        Come,
        ComeOfficially,
        ComeWithAddInput,
        Go,
        GoOfficially,
        GoWithAddInput,
        AccountInfo,
        BreakBegin,
        BreakEnd
    }

}
