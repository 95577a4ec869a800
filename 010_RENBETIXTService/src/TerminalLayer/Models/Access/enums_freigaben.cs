/*
 * Internal bit masks: BitDoorProfile takes bits 0x0001 to 0x1000, and BitHolidays uses only bits
 * above them.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
    [Flags]
    internal enum BitDoorProfile
    {
        FreiMontag = 0x0001,
        FreiDienstag = 0x0002,
        FreiMittwoch = 0x0004,
        FreiDonnerstag = 0x0008,
        FreiFreitag = 0x0010,
        FreiSamstag = 0x0020,
        FreiSonntag = 0x0040,
        FreiHalber = 0x0080,
        FreiFeiertag = 0x0100,
        FreiSpec1 = 0x0200,
        FreiSpec2 = 0x0400,
        Dauerfreigabe = 0x0800,
        Dauersperrung = 0x1000
    }

    [Flags]
    internal enum BitHolidays
    {
        HolidayAll = 0x4000,
        HolidayHalf = 0x8000,
        /// <summary>
        /// Special1 (0x6000) contains the 0x4000 bit of HolidayAll and Special2 (0xa000) the 0x8000
        /// bit of HolidayHalf, so HasFlag(HolidayAll) is also true for Special1.
        /// </summary>
        Special1 = 0x6000,
        Special2 = 0xa000
    }
}
