/*
 * Groups data holders for profile documents, area zones and permission profiles with one model
 * that has logic, IdCardPersonModel. That model gets its values only through its static factory,
 * which parses a five-field semicolon string. Its display methods fall back from the person's
 * names to the card number and remark, and finally to the raw input string.
 */
using RENBETIX.Extensions.BerechtigungsProfil.Abstracts.Profil;
using RENBETIX.Extensions.ZEProfil.Abstracts.Models;
using System;
using System.Collections.Generic;
using RENBETIX.Extensions.BerechtigungsProfil;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class ZeiterfassungsprofilTSModel
    {
        public ZeiterfassungsprofilModel ZeiterfassungsprofilModel { get; set; }
        public ZEProfilModel ZEProfil { get; set; }

        public byte[] DokumentBuffer { get; set; }

        public bool IsSignedBuffer { get; set; }
    }

    public class AreaZoneModel
    {
        public int AreaZoneId { get; set; }
        public string Description { get; set; }
        public DateTime? LastTSUpdate { get; set; }
        public int? LockCode { get; set; }
    }

    public class BerechtigungsprofilModel
    {
        /// <summary>
        /// Starts as an empty list, so a fresh instance can be enumerated without a null check.
        /// </summary>
        public List<Berechtigungsprofil> Berechtigungsprofile { get; set; } = new List<Berechtigungsprofil>();

        public byte[] DokumentBuffer { get; set; }

        public bool IsBufferSigned { get; set; }
    }

    public class IdCardPersonModel
    {
        /// <summary>
        /// Private setters mean only CreateFromSemicolonSeparatedString fills these values; an
        /// instance made with the default constructor keeps them null.
        /// </summary>
        public string IdCardBemerkung { get; private set; }
        public string IdCardNr { get; private set; }
        public string PersonVorname { get; private set; }
        public string PersonNachname { get; private set; }
        public string PersonNummer { get; private set; }
        /// <summary>
        /// Kept as the last fallback text for GetIdCardInfo when both card number and remark are
        /// blank.
        /// </summary>
        private string _OriginalSemicolonSeparatedString;

        /// <summary>
        /// Returns null instead of throwing when the input is null or whitespace, or does not split
        /// into exactly five fields.
        /// </summary>
        public static IdCardPersonModel CreateFromSemicolonSeparatedString(string idCardDescription)
        {
            if(string.IsNullOrWhiteSpace(idCardDescription))
            {
                return null;
            }

            var separator = ";";
            var separatorArray = new[] { separator };
            // Strips exactly one trailing separator, so "1;2;N;V;R;" splits into five parts rather
            // than six with an empty last part; "1;2;N;V;R;;" still gives six and yields null.
            var descriptionParts = idCardDescription.EndsWith(separator) ? idCardDescription.Remove(idCardDescription.Length - 1) : idCardDescription;

            // StringSplitOptions.None keeps empty fields, so "1;;N;V;R" still has five parts with
            // an empty PersonNummer, while "1;N;V;R" has four and yields null.
            var descriptionValueArray = descriptionParts.Split(new[] {separator}, StringSplitOptions.None);
            if(descriptionValueArray == null || descriptionValueArray.Length != 5)
            {
                return null;
            }

            // Field order is fixed: card number, person number, Nachname, Vorname, remark; each
            // value is trimmed.
            var newIdCardPerson = new IdCardPersonModel()
            {
                IdCardNr = descriptionValueArray[0]?.Trim(),
                PersonNummer =  descriptionValueArray[1]?.Trim(),
                PersonNachname = descriptionValueArray[2]?.Trim(),
                PersonVorname = descriptionValueArray[3]?.Trim(),
                IdCardBemerkung =  descriptionValueArray[4]?.Trim(),
                _OriginalSemicolonSeparatedString = idCardDescription
            };

            return newIdCardPerson;
        }

        /// <summary>
        /// Builds "Nachname, Vorname", e.g. "N, V"; with only Vorname set the result is ", V"
        /// because nothing is trimmed here; with both blank it uses GetIdCardInfo.
        /// </summary>
        public string GetPersonInfo()
        {
            var personInfo = (!string.IsNullOrWhiteSpace(PersonNachname) ? PersonNachname : string.Empty) +
                             (!string.IsNullOrWhiteSpace(PersonVorname) ? ", " + PersonVorname : string.Empty);
            if (string.IsNullOrWhiteSpace(personInfo))
                return GetIdCardInfo();
            return personInfo;
        }

        /// <summary>
        /// Builds "Vorname Nachname" and trims it, so only Nachname "N" gives "N" rather than " N";
        /// with both blank it uses GetIdCardInfo.
        /// </summary>
        public string GetPersonVornameNachname()
        {
            var personInfo = (!string.IsNullOrWhiteSpace(PersonVorname) ? PersonVorname : string.Empty) +
                             (!string.IsNullOrWhiteSpace(PersonNachname) ? " " + PersonNachname : string.Empty);
            if (string.IsNullOrWhiteSpace(personInfo))
                return GetIdCardInfo();
            return personInfo.Trim();
        }

        /// <summary>
        /// Puts the card number in brackets directly before the remark with no space, e.g.
        /// "(123)R"; if both are blank it returns the original input string, trimmed.
        /// </summary>
        public string GetIdCardInfo()
        {
            var idCardInfo = (!string.IsNullOrWhiteSpace(IdCardNr) ? "(" + IdCardNr + ")" : string.Empty) +
                             IdCardBemerkung;
            return (!string.IsNullOrWhiteSpace(idCardInfo) ? idCardInfo : _OriginalSemicolonSeparatedString).Trim();
        }
    }
}
