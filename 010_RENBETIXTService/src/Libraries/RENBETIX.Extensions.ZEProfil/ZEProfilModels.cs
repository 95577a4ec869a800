// Time-recording profile (ZE profile) of a terminal: booking actions with their booking values,
// automatic modes, employees with ident media and messages. Saved/loaded as XML by ProfilService;
// Version and DateTimeOffset values go into the XML as text.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RENBETIX.Extensions.ZEProfil.Abstracts.Enums;

namespace RENBETIX.Extensions.ZEProfil.Abstracts.Models
{
    /// <summary>
    /// The root element is ZEProfil. Other properties are written as elements under their property
    /// names, and enums are written by member name.
    /// </summary>
    [XmlRoot("ZEProfil")]
    public class ZEProfilModel
    {
        /// <summary>
        /// Version stays out of the XML; VersionText carries it as text in both directions.
        /// </summary>
        [XmlIgnore]
        public Version Version { get; set; }
        [XmlElement("Version")]
        public string VersionText { get => Version?.ToString(); set => Version = string.IsNullOrWhiteSpace(value) ? null : Version.Parse(value); }
        public string Name { get; set; }
        public string MandantToken { get; set; }
        public string ServerZeitzone { get; set; }
        public ZEIdentifikationsmodusEnum Identifikationsmodus { get; set; }
        public bool TeamerfassungErlaubt { get; set; }
        public bool BookingRepeatedWarning { get; set; }
        public int? BookingOkSeconds { get; set; }
        public int? BookingRepeatedPreventSeconds { get; set; }
        public ZEBookingWildCardModeEnum BookingWildCardMode { get; set; }
        public string BookingWildCardCategory { get; set; }
        public List<ZEBuchungAktionModel> ZEBuchungAktionList { get; set; }
        public List<ZEAutomatikmodusModel> ZEAutomatikmodusList { get; set; }
        public ZEMitarbeiterProfilModel ZEMitarbeiterProfil { get; set; }
    }

    public class ZEBuchungAktionModel
    {
        public string Name { get; set; }
        public string AnzeigeName { get; set; }
        /// <summary>Booking type as number (BuchungsTypeEnum).</summary>
        public string Type { get; set; }
        public List<string> Kategorien { get; set; }
        public string IconId { get; set; }
        public int Sortierung { get; set; }
        public int SortierungSpalte { get; set; }
        public int SortierungZeile { get; set; }
        public List<ZEBuchungValueModel> ZEBuchungValueList { get; set; }
        public ZEBuchungslogikDefaultAktionEnum? BuchungslogikStandardaktion { get; set; }
        public ZEBuchungslogikFolgeaktionModel ZEBuchungslogikFolgeaktion { get; set; }
    }

    public class ZEBuchungslogikFolgeaktionModel
    {
        public string Folgeaktion { get; set; }
        public int LastBookingMaxAgeMinutes { get; set; }
    }

    public class ZEBuchungValueModel
    {
        public string Name { get; set; }
        public string AnzeigeName { get; set; }
        public string DefaultValue { get; set; }
        public int? Sortierung { get; set; }
        public ZEBuchungValueUseEnum Use { get; set; }
        /// <summary>
        /// Nullable, so only a value explicitly set to ComboBox triggers the ZE06 check in
        /// Validate.
        /// </summary>
        public ZEBuchungValueInputControlEnum? InputControl { get; set; }
        public ZEScanOptionEnum ScanOption { get; set; }
        /// <summary>
        /// Null and empty differ here: Validate reports a missing list only when the array is null.
        /// </summary>
        public ZEBuchungValueLookup[] ZEBuchungValueLookupList { get; set; }
    }

    public class ZEBuchungValueLookup
    {
        public string Key { get; set; }
        public string DisplayValue { get; set; }
        public int Sortierung { get; set; }
        public DateTime? GiltBisDate { get; set; }
        public List<string> Kategorien { get; set; }
    }

    public class ZEAutomatikmodusModel
    {
        public ZEAutomatikmodusEnum Automatikmodus { get; set; }
        /// <summary>
        /// Expected as "HH:mm" (00:00 to 23:59, or 24:00), and checked against that pattern only
        /// when validating. Empty text is accepted.
        /// </summary>
        public string ZeitVon { get; set; }
        public string ZeitBis { get; set; }
        public string VoreinstellungAktion { get; set; }
    }

    public class ZEMitarbeiterProfilModel
    {
        /// <summary>
        /// Same text round trip as ZEProfilModel.Version, written as the Version element of the
        /// employee profile.
        /// </summary>
        [XmlIgnore]
        public Version Version { get; set; }
        [XmlElement("Version")]
        public string VersionText { get => Version?.ToString(); set => Version = string.IsNullOrWhiteSpace(value) ? null : Version.Parse(value); }
        public List<ZEMitarbeiterModel> ZEMitarbeiter { get; set; }
    }

    public class ZEMitarbeiterModel
    {
        /// <summary>
        /// Validate requires this to be non-blank and unique within ZEMitarbeiter.
        /// </summary>
        public string PersonToken { get; set; }
        public string Personalnummer { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public string AnzeigeName { get; set; }
        public bool? EnabledGPSTracking { get; set; }
        public bool? EnabledManualBooking { get; set; }
        public List<string> Kategorien { get; set; }
        public List<ZEIdentmediumModel> ZEIdentmediumList { get; set; }
        public List<ZEMessageModel> ZEMessageList { get; set; }
    }

    public class ZEIdentmediumModel
    {
        public ZEIdentmediumTypeEnum Type { get; set; }
        public string Data { get; set; }
        public string Beschreibung { get; set; }
    }

    public class ZEMessageModel
    {
        public ZEMessageTypeEnum Type { get; set; }
        public string Content { get; set; }
        public bool IsPermanent { get; set; }
        /// <summary>
        /// Sended stays out of the XML; SendedText writes it with the round-trip "o" format, which
        /// keeps the offset.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset Sended { get; set; }
        [XmlElement("Sended")]
        public string SendedText { get => Sended.ToString("o"); set => Sended = DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>Finding of the profile check.</summary>
    public class ZEValidationMessageModel
    {
        /// <summary>
        /// One of the ZE codes set by ProfilService, e.g. ZE01 for a serializer error or ZE03 for a
        /// duplicate booking action name.
        /// </summary>
        public string Code { get; set; }
        public ZEValidationMessageLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class ZESaveResultModel
    {
        public bool IsSuccess { get; set; }
        /// <summary>The XML document (UTF-8), null when saving failed.</summary>
        public byte[] Dokument { get; set; }
        /// <summary>
        /// Created empty, so ProfilService can add to it without a null check.
        /// </summary>
        public List<ZEValidationMessageModel> Messages { get; set; } = new List<ZEValidationMessageModel>();
    }

    public class ZELoadResultModel
    {
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Null when the document could not be parsed.
        /// </summary>
        public ZEProfilModel ZEProfil { get; set; }
        public List<ZEValidationMessageModel> Messages { get; set; } = new List<ZEValidationMessageModel>();
    }

    /// <summary>The profile document as handed to a terminal, signed or not.</summary>
    public class ZeiterfassungsprofilModel
    {
        /// <summary>
        /// The setters are private; instances only come from Create.
        /// </summary>
        public byte[] Dokument { get; private set; }
        public bool IsSigned { get; private set; }

        /// <summary>
        /// Rejects a null document. The array reference is stored as given, so later changes to the
        /// caller's array show through Dokument.
        /// </summary>
        public static ZeiterfassungsprofilModel Create(byte[] dokument, bool isSigned)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));
            return new ZeiterfassungsprofilModel { Dokument = dokument, IsSigned = isSigned };
        }
    }
}
