// Access-permission profile (Berechtigungsprofil) of an access terminal: entrances, entrance groups,
// persons with their ident media and time rules, special days. Saved as XML document by
// BerechtigungsprofilDokument.
using System.Collections.Generic;

namespace RENBETIX.Extensions.BerechtigungsProfil.Abstracts.Profil
{
    public class Berechtigungsprofil
    {
        /// <summary>Schema version, e.g. "8.0".</summary>
        public string Version { get; set; }
        public string Name { get; set; }
        /// <summary>IANA time zone of the server.</summary>
        public string ServerZeitzone { get; set; }
        public List<Sondertag> Kalender { get; set; } = new List<Sondertag>();
        public List<Eingang> Eingaenge { get; set; } = new List<Eingang>();
        public List<EingangGruppe> EingangGruppen { get; set; } = new List<EingangGruppe>();
        public List<Person> Personen { get; set; } = new List<Person>();
    }

    public class Sondertag
    {
        /// <summary>Date as yyyy-MM-dd.</summary>
        public string Datum { get; set; }
        public EnumSondertage SondertagesTyp { get; set; }
    }

    public class Eingang
    {
        public string Token { get; set; }
        public string GlobalName { get; set; }
        /// <summary>Lock code of the entrance on KFS devices.</summary>
        public int? KfsId { get; set; }
        public List<EingangZeitRegel> EingangZeitRegeln { get; set; } = new List<EingangZeitRegel>();
    }

    public class EingangGruppe
    {
        public string Token { get; set; }
        public string GlobalName { get; set; }
        public int? KfsId { get; set; }
        public List<string> RefEingangTokens { get; set; } = new List<string>();
    }

    /// <summary>Time rule of an entrance: locked or unlocked from ZeitVon to ZeitBis (HH:mm).</summary>
    public class EingangZeitRegel
    {
        public EnumBetriebsmodus Betriebsmodus { get; set; }
        public string ZeitVon { get; set; }
        public string ZeitBis { get; set; }
        public EnumWochentage Wochentage { get; set; }
        public EnumSondertage Sondertage { get; set; }
        public string Quelle { get; set; }
    }

    public class Person
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public string GueltigVon { get; set; }
        public string GueltigBis { get; set; }
        public List<IdentMedium> IdentMedien { get; set; } = new List<IdentMedium>();
        public List<PersonZeitRegel> PersonenZeitRegeln { get; set; } = new List<PersonZeitRegel>();
    }

    public class IdentMedium
    {
        public EnumIdentMediumTyp Typ { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public bool IgnoreZutrittsWiederholverzoegerung { get; set; }
    }

    /// <summary>
    /// Time rule of a person for the entrance (TypToken EingangId) or entrance group
    /// (BerechtigungsgruppenId) named by RefToken; an empty RefToken is an anonymous time line (KFS).
    /// </summary>
    public class PersonZeitRegel
    {
        public string RefToken { get; set; }
        public EnumTypToken TypToken { get; set; }
        public string ZeitVon { get; set; }
        public string ZeitBis { get; set; }
        public EnumWochentage Wochentage { get; set; }
        public EnumSondertage Sondertage { get; set; }
        public int? RegelPrio { get; set; }
        public bool IstVerbot { get; set; }
        public string GueltigVon { get; set; }
        public string GueltigBis { get; set; }
        public string Quelle { get; set; }
    }

    public enum EnumBetriebsmodus
    {
        Verschlossen = 0,
        Freigeschlossen = 1
    }

    public enum EnumTypToken
    {
        EingangId = 0,
        BerechtigungsgruppenId = 1
    }

    public enum EnumIdentMediumTyp
    {
        DesFireCsn = 0,
        Pincode = 1,
        IntOemKey = 2
    }

    [System.Flags]
    public enum EnumWochentage
    {
        Keine = 0,
        Montag = 1,
        Dienstag = 2,
        Mittwoch = 4,
        Donnerstag = 8,
        Freitag = 16,
        Samstag = 32,
        Sonntag = 64
    }

    [System.Flags]
    public enum EnumSondertage
    {
        Keine = 0,
        Feiertag1 = 1,
        Feiertag2 = 2,
        Sondertag1 = 4,
        Sondertag2 = 8,
        Sondertag3 = 16,
        Sondertag4 = 32,
        Sondertag5 = 64,
        Sondertag6 = 128
    }
}
