// Booking (Buchung) exchanged through the DataHub as event type "BuchungModel": the TService sends it
// for terminal events and presence changes; the adapter terminals send it for their bookings.
using System;
using RENBETIX.Extensions.ZW.Abstracts.Enums;

namespace RENBETIX.Extensions.ZW.Abstracts.Models
{
    public class BuchungModel
    {
        /// <summary>Schema version of the model (2: with ZeitstempelDTO).</summary>
        public int Version { get; set; }

        /// <summary>Time of the booking in UTC.</summary>
        public DateTime Zeitstempel { get; set; }

        /// <summary>Time of the booking with the offset of the place where it was made.</summary>
        public DateTimeOffset ZeitstempelDTO { get; set; }

        public BuchungsTypeEnum Typ { get; set; }

        public string PersonToken { get; set; }

        public string IdentmediumToken { get; set; }

        public string ZEBuchungAktionName { get; set; }

        public string ZEStandort { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public string PhotoVerificationBase64 { get; set; }
    }

    /// <summary>Sign of life of a terminal, event type "HeartbeatModel".</summary>
    public class HeartbeatModel
    {
        public string SerialNumber { get; set; }

        public string Host { get; set; }

        public string Name { get; set; }

        public string SoftwareVersion { get; set; }

        public string Type { get; set; }

        public System.Collections.Generic.Dictionary<string, string> Values { get; set; }
    }
}

namespace RENBETIX.Extensions.ZW.Abstracts.Enums
{
    /// <summary>
    /// Kind of a booking. German names belong to the terminal bookings, English ones to the booking
    /// actions of the ZE profile; the numbers are stored (mapping table BuchungType) and sent as JSON.
    /// </summary>
    public enum BuchungsTypeEnum
    {
        None = 0,
        Kommen = 1,
        Gehen = 2,
        KommenDienst = 3,
        GehenDienst = 4,
        PauseBeginn = 5,
        PauseEnde = 6,
        Dienstbeginn = 7,
        DesireKommen = 8,
        Come = 9,
        Go = 10,
        WorkStart = 11,
        WorkEnd = 12,
        CompensateBreakBeginn = 13,
        CompensateBreakEnde = 14
    }
}
