// Enumerations of the time-recording profile (ZE profile); written by name into the profile XML.
namespace RENBETIX.Extensions.ZEProfil.Abstracts.Enums
{
    public enum ZEAutomatikmodusEnum { Kommen, Gehen }

    public enum ZEBookingWildCardModeEnum { Without, WithKategorie }

    public enum ZEBuchungValueInputControlEnum { ComboBox, Hidden }

    public enum ZEBuchungValueUseEnum { Unknown, Required }

    public enum ZEBuchungslogikDefaultAktionEnum { Come }

    public enum ZEIdentifikationsmodusEnum { Ausweise }

    public enum ZEIdentmediumTypeEnum { Code, Pin, PinWithCode }

    public enum ZEMessageTypeEnum { Info }

    public enum ZEScanOptionEnum { Allways, NumKeypad }

    public enum ZEValidationMessageLevelEnum { Warning, Error }
}
