// Saves an access-permission profile as its XML document after checking it, and adds up the profiles
// of two terminals (entries matched by token) into one document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using RENBETIX.Extensions.BerechtigungsProfil.Abstracts.Profil;
using RENBETIX.Extensions.BerechtigungsProfil.Results;

namespace RENBETIX.Extensions.BerechtigungsProfil.Results
{
    /// <summary>
    /// Validate in this class only ever adds Error entries; Warning is never produced by the code
    /// shown.
    /// </summary>
    public enum ValidationMessageLevelEnum
    {
        Warning = 1,
        Error = 2
    }

    public class ValidationMessage
    {
        public string Code { get; set; }
        public ValidationMessageLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class BerechtigungsprofilSaveResult
    {
        /// <summary>
        /// Requires both a document and no Error message, so a result from an early return in Save
        /// is never successful.
        /// </summary>
        public bool IsSuccess => Dokument != null && !Messages.Any(m => m.Level == ValidationMessageLevelEnum.Error);
        /// <summary>The XML document (UTF-8), null when the profile is invalid.</summary>
        public byte[] Dokument { get; set; }
        public List<ValidationMessage> Messages { get; } = new List<ValidationMessage>();
    }
}

namespace RENBETIX.Extensions.BerechtigungsProfil
{
    /// <summary>
    /// Save validates and then serializes; AddUpBerechtigungsprofile merges deep copies of two
    /// profiles and hands the sum to Save, so a merged document is checked by the same rules.
    /// </summary>
    public static class BerechtigungsprofilDokument
    {
        /// <summary>
        /// One serializer is shared by Save and Copy, so both read and write exactly the same XML
        /// shape.
        /// </summary>
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(Berechtigungsprofil));
        /// <summary>
        /// Accepts 00:00 to 23:59 plus the single value 24:00; "7:00" and "24:30" are rejected.
        /// </summary>
        private static readonly Regex _Time = new Regex("^(([01][0-9]|2[0-3]):[0-5][0-9]|24:00)$");
        /// <summary>
        /// Checks only the digit pattern, so "9999-99-99" passes while "2024-1-05" fails.
        /// </summary>
        private static readonly Regex _Date = new Regex("^[0-9]{4}-[0-9]{2}-[0-9]{2}$");

        /// <summary>
        /// Errors are collected first; only a profile without errors is serialized.
        /// </summary>
        public static BerechtigungsprofilSaveResult Save(Berechtigungsprofil berechtigungsprofil)
        {
            if (berechtigungsprofil == null) throw new ArgumentNullException(nameof(berechtigungsprofil));

            var result = new BerechtigungsprofilSaveResult();
            Validate(berechtigungsprofil, result.Messages);
            // Returns with Dokument left null, which makes IsSuccess false.
            if (result.Messages.Any(m => m.Level == ValidationMessageLevelEnum.Error))
                return result;

            using (var stream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark; the writer is disposed before
                // ToArray so its buffered output is flushed into the stream.
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    _Serializer.Serialize(writer, berechtigungsprofil);
                }
                result.Dokument = stream.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Adds <paramref name="addBerechtigungsprofil"/> to a copy of <paramref name="srcBerechtigungsprofil"/>
        /// and saves the sum. Entries are matched by token; entrances and groups only in the added profile
        /// get the region name in front of their name; persons in both get the media and rules of both.
        /// </summary>
        public static BerechtigungsprofilSaveResult AddUpBerechtigungsprofile(Berechtigungsprofil srcBerechtigungsprofil, Berechtigungsprofil addBerechtigungsprofil, string addRegionName)
        {
            if (srcBerechtigungsprofil == null) throw new ArgumentNullException(nameof(srcBerechtigungsprofil));
            if (addBerechtigungsprofil == null) throw new ArgumentNullException(nameof(addBerechtigungsprofil));
            if (string.IsNullOrWhiteSpace(addRegionName)) throw new ArgumentNullException(nameof(addRegionName));

            // Both inputs are deep-copied through an XML round trip, so renaming and appending
            // below never change the caller's objects.
            var sum = Copy(srcBerechtigungsprofil);
            var add = Copy(addBerechtigungsprofil);

            // A special day is added only if no entry with the same date and the same type exists;
            // the same date with a different type is kept as a second entry.
            foreach (var sondertag in add.Kalender)
            {
                if (!sum.Kalender.Any(s => s.Datum == sondertag.Datum && s.SondertagesTyp == sondertag.SondertagesTyp))
                    sum.Kalender.Add(sondertag);
            }
            // The filter is re-evaluated per item against the growing sum, so if the added profile
            // holds two entrances with one token, only the first is added; an entrance already in
            // the source keeps the source's version.
            foreach (var eingang in add.Eingaenge.Where(e => !sum.Eingaenge.Any(s => s.Token == e.Token)))
            {
                // E.g. region "Nord" and name "Tor 1" give "Nord Tor 1".
                eingang.GlobalName = $"{addRegionName} {eingang.GlobalName}";
                sum.Eingaenge.Add(eingang);
            }
            foreach (var gruppe in add.EingangGruppen.Where(g => !sum.EingangGruppen.Any(s => s.Token == g.Token)))
            {
                gruppe.GlobalName = $"{addRegionName} {gruppe.GlobalName}";
                sum.EingangGruppen.Add(gruppe);
            }
            // A person not yet in the sum is added whole; one matched by token is merged into the
            // existing entry.
            foreach (var person in add.Personen)
            {
                var existing = sum.Personen.FirstOrDefault(p => p.Token == person.Token);
                if (existing == null)
                {
                    sum.Personen.Add(person);
                    continue;
                }
                // Media are matched by Typ and Key, so a card present in both profiles is kept
                // once.
                existing.IdentMedien.AddRange(person.IdentMedien.Where(m => !existing.IdentMedien.Any(e => e.Typ == m.Typ && e.Key == m.Key)));
                // Time rules are appended without matching, so a rule present in both profiles
                // appears twice in the sum.
                existing.PersonenZeitRegeln.AddRange(person.PersonenZeitRegeln);
            }
            // Validating the sum also reports problems already present in either input, such as
            // duplicate tokens within one profile.
            return Save(sum);
        }

        private static Berechtigungsprofil Copy(Berechtigungsprofil profil)
        {
            using (var stream = new MemoryStream())
            {
                _Serializer.Serialize(stream, profil);
                // Rewinds to the start so Deserialize reads the XML just written.
                stream.Position = 0;
                return (Berechtigungsprofil)_Serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Checks every part of the profile and collects all errors rather than stopping at the
        /// first.
        /// </summary>
        private static void Validate(Berechtigungsprofil profil, List<ValidationMessage> messages)
        {
            void Error(string code, string message) => messages.Add(new ValidationMessage { Code = code, Level = ValidationMessageLevelEnum.Error, Message = message });
            void CheckTime(string time, string where)
            {
                if (!string.IsNullOrEmpty(time) && !_Time.IsMatch(time))
                    Error("BP06", $"{where}: Zeit '{time}' nicht im Format HH:mm.");
            }

            // Version.TryParse needs at least major and minor, so "8.0" passes but "8" is reported
            // as BP01.
            if (string.IsNullOrWhiteSpace(profil.Version) || !System.Version.TryParse(profil.Version, out _))
                Error("BP01", $"Schemaversion '{profil.Version}' ungültig.");

            // A null date is reported as well as a malformed one.
            foreach (var sondertag in profil.Kalender.Where(s => s.Datum == null || !_Date.IsMatch(s.Datum)))
                Error("BP08", $"Sondertag: Datum '{sondertag.Datum}' nicht im Format yyyy-MM-dd.");

            // Grouping by token puts all null tokens in one group, so three entrances sharing a
            // token yield one BP02 message, and the blank-token case is reported once however many
            // entries lack a token.
            foreach (var group in profil.Eingaenge.GroupBy(e => e.Token))
            {
                if (string.IsNullOrWhiteSpace(group.Key)) Error("BP02", "Eingang ohne Token.");
                else if (group.Count() > 1) Error("BP02", $"Eingang '{group.Key}' mehrfach vorhanden.");
                foreach (var regel in group.SelectMany(e => e.EingangZeitRegeln))
                {
                    CheckTime(regel.ZeitVon, $"Eingang '{group.Key}'");
                    CheckTime(regel.ZeitBis, $"Eingang '{group.Key}'");
                }
            }
            // Null tokens are left out; this set is used both for group references and for person
            // rules of type EingangId.
            var eingangTokens = new HashSet<string>(profil.Eingaenge.Select(e => e.Token).Where(t => t != null));

            foreach (var group in profil.EingangGruppen.GroupBy(g => g.Token))
            {
                if (string.IsNullOrWhiteSpace(group.Key)) Error("BP03", "Eingangsgruppe ohne Token.");
                else if (group.Count() > 1) Error("BP03", $"Eingangsgruppe '{group.Key}' mehrfach vorhanden.");
                // Each referenced entrance token that no entrance has gives its own BP03 message.
                foreach (var token in group.SelectMany(g => g.RefEingangTokens).Where(t => !eingangTokens.Contains(t)))
                    Error("BP03", $"Eingangsgruppe '{group.Key}': Eingang '{token}' nicht vorhanden.");
            }
            var gruppenTokens = new HashSet<string>(profil.EingangGruppen.Select(g => g.Token).Where(t => t != null));

            foreach (var group in profil.Personen.GroupBy(p => p.Token))
            {
                if (string.IsNullOrWhiteSpace(group.Key)) Error("BP04", "Person ohne Token.");
                else if (group.Count() > 1) Error("BP04", $"Person '{group.Key}' mehrfach vorhanden.");
                foreach (var person in group)
                {
                    if (person.IdentMedien.Any(m => string.IsNullOrWhiteSpace(m.Key)))
                        Error("BP05", $"Person '{person.Token}': Identmedium ohne Key.");
                    foreach (var regel in person.PersonenZeitRegeln)
                    {
                        CheckTime(regel.ZeitVon, $"Person '{person.Token}'");
                        CheckTime(regel.ZeitBis, $"Person '{person.Token}'");
                        if (string.IsNullOrEmpty(regel.RefToken))
                            continue;
                        // TypToken picks which token set the reference must be found in: groups
                        // for BerechtigungsgruppenId, entrances otherwise.
                        var known = regel.TypToken == EnumTypToken.BerechtigungsgruppenId ? gruppenTokens : eingangTokens;
                        if (!known.Contains(regel.RefToken))
                            Error("BP07", $"Person '{person.Token}': Zeitregel verweist auf unbekanntes {regel.TypToken} '{regel.RefToken}'.");
                    }
                }
            }
        }
    }
}
