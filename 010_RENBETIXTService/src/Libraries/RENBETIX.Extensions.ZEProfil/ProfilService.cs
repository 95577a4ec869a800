// Saves a ZE profile as XML document and loads one from XML (e.g. a custom ZEProfil*.xml of the
// user); with validate the profile is checked and every finding is returned as message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using RENBETIX.Extensions.ZEProfil.Abstracts.Enums;
using RENBETIX.Extensions.ZEProfil.Abstracts.Models;

namespace RENBETIX.Extensions.ZEProfil.Services
{
    public static class ProfilService
    {
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(ZEProfilModel));
        private static readonly Regex _Time = new Regex("^(([01][0-9]|2[0-3]):[0-5][0-9]|24:00)$");

        /// <summary>
        /// Validation is optional. Any finding of level Error stops the save before serializing,
        /// and the result then has IsSuccess false and Dokument null. Validate only ever produces
        /// Error messages, so with validate every finding blocks the save.
        /// </summary>
        public static ZESaveResultModel Save(ZEProfilModel zeProfil, bool validate)
        {
            if (zeProfil == null) throw new ArgumentNullException(nameof(zeProfil));

            var result = new ZESaveResultModel();
            // Validate is a lazy iterator; AddRange runs it to the end here, so all findings are
            // collected before the check below.
            if (validate)
                result.Messages.AddRange(Validate(zeProfil));
            if (result.Messages.Any(m => m.Level == ZEValidationMessageLevelEnum.Error))
                return result;

            try
            {
                using (var stream = new MemoryStream())
                {
                    // The profile is written as UTF-8 without a byte order mark and indented. The
                    // writer is disposed, which flushes it, before stream.ToArray runs; otherwise
                    // the bytes could be incomplete.
                    using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    {
                        _Serializer.Serialize(writer, zeProfil);
                    }
                    result.Dokument = stream.ToArray();
                }
                result.IsSuccess = true;
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer wraps its failures in InvalidOperationException with the cause as
                // InnerException. The inner message is preferred because it names the actual
                // problem; other exception types are not caught here.
                result.Messages.Add(Error("ZE01", ex.InnerException?.Message ?? ex.Message));
            }
            return result;
        }

        /// <summary>
        /// A document that cannot be parsed returns at once with one ZE01 message, ZEProfil null
        /// and IsSuccess false. Otherwise IsSuccess is true when no Error was found, which is
        /// always the case without validate.
        /// </summary>
        public static ZELoadResultModel Load(byte[] dokument, bool validate)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));

            var result = new ZELoadResultModel();
            try
            {
                using (var stream = new MemoryStream(dokument))
                {
                    // Setters that throw while reading also end up as ZE01 through the catch
                    // below. Examples are VersionText with text such as "abc" or SendedText with
                    // unparseable text.
                    result.ZEProfil = (ZEProfilModel)_Serializer.Deserialize(stream);
                }
            }
            catch (InvalidOperationException ex)
            {
                result.Messages.Add(Error("ZE01", ex.InnerException?.Message ?? ex.Message));
                return result;
            }

            if (validate)
                result.Messages.AddRange(Validate(result.ZEProfil));
            result.IsSuccess = !result.Messages.Any(m => m.Level == ZEValidationMessageLevelEnum.Error);
            return result;
        }

        private static ZEValidationMessageModel Error(string code, string message) =>
            new ZEValidationMessageModel { Code = code, Level = ZEValidationMessageLevelEnum.Error, Message = message };

        /// <summary>
        /// The findings come in this order: booking actions, then automatic modes, then employees.
        /// A null list is checked as an empty one.
        /// </summary>
        private static IEnumerable<ZEValidationMessageModel> Validate(ZEProfilModel profil)
        {
            var aktionen = profil.ZEBuchungAktionList ?? new List<ZEBuchungAktionModel>();
            // Names are grouped with ordinal equality, so "Go" and "go" count as different.
            // Example: actions named "Go", "Go" and "" give one ZE03 for Go and one ZE02, not one
            // message per action.
            foreach (var group in aktionen.GroupBy(a => a.Name))
            {
                if (string.IsNullOrWhiteSpace(group.Key))
                    yield return Error("ZE02", "Buchungsaktion ohne Name.");
                else if (group.Count() > 1)
                    yield return Error("ZE03", $"Buchungsaktion '{group.Key}' mehrfach vorhanden.");

                // The per-action checks below still run for every member of the group, including
                // duplicates and unnamed actions.
                foreach (var aktion in group)
                {
                    // Type must be integer text. A null Type fails, and so does "Go". The number
                    // is not checked against the booking types.
                    if (!int.TryParse(aktion.Type, out _))
                        yield return Error("ZE04", $"Buchungsaktion '{aktion.Name}': Type '{aktion.Type}' ist keine Zahl.");
                    foreach (var value in aktion.ZEBuchungValueList ?? new List<ZEBuchungValueModel>())
                    {
                        // An unnamed value gets ZE05 and skips the ComboBox check. ZE06 needs
                        // InputControl set to ComboBox and a null lookup array; an empty array
                        // passes.
                        if (string.IsNullOrWhiteSpace(value.Name))
                            yield return Error("ZE05", $"Buchungsaktion '{aktion.Name}': Buchungsbeleg ohne Name.");
                        else if (value.InputControl == ZEBuchungValueInputControlEnum.ComboBox && value.ZEBuchungValueLookupList == null)
                            yield return Error("ZE06", $"Buchungsbeleg '{value.Name}': Auswahlliste fehlt.");
                    }
                }
            }

            foreach (var modus in profil.ZEAutomatikmodusList ?? new List<ZEAutomatikmodusModel>())
            {
                // ZeitVon and ZeitBis are checked on their own, and each one that fails gives its
                // own ZE07. Null or empty times are allowed.
                foreach (var time in new[] { modus.ZeitVon, modus.ZeitBis }.Where(t => !string.IsNullOrEmpty(t) && !_Time.IsMatch(t)))
                    yield return Error("ZE07", $"Automatikmodus {modus.Automatikmodus}: Zeit '{time}' nicht im Format HH:mm.");
            }

            // When the employee profile or its list is null, nothing is checked. ZE08 is used both
            // for a blank token and for a duplicate token.
            foreach (var group in (profil.ZEMitarbeiterProfil?.ZEMitarbeiter ?? new List<ZEMitarbeiterModel>()).GroupBy(m => m.PersonToken))
            {
                if (string.IsNullOrWhiteSpace(group.Key))
                    yield return Error("ZE08", "Mitarbeiter ohne PersonToken.");
                else if (group.Count() > 1)
                    yield return Error("ZE08", $"Mitarbeiter '{group.Key}' mehrfach vorhanden.");
            }
        }
    }
}
