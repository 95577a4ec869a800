/*
 * Holds the service licence, stores it in an XML file and seals it with a hash. SetDefaultLicence
 * or ReadFromXml fills the fields. BuildAuthentCode joins licensee, expiry, server name and the
 * protocol, interface and serial-number entries into one string, appends a salt and returns the
 * Base64 SHA-256 of the bytes. WriteToXml stores a freshly built code with the data, and
 * CheckAuthentCode rebuilds the code from the current fields and compares it with the stored one,
 * so a field changed in the file makes the check fail. LicenceFilePath must name the folder before
 * reading or writing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using RENBETIX.TService.Licence.Models;
using TService;

namespace RENBETIX.TService.Licence
{
    public enum TSLicencableImportExportInterfaces
    {
        ImportTEviaTSWebService
    }

    [Serializable]
    public class TSLicence : ExpandableObjectConverter
    {
        /// <summary>
        /// Joined to LicenceFilePath with a backslash by both ReadFromXml and WriteToXml.
        /// </summary>
        public static string FileName = "TServiceLicence.xml";
        private string licensee;
        private DateTime validToDate = new DateTime();
        private string serverName;
        private List<TSProtocolLicence> protocolLicences;
        private List<TSLicencableImportExportInterfaces> importExportInterfaces;
        private List<TSSerialNumberLicence> serialNumberLicences;
        private string authentCode;
        /// <summary>
        /// The serialized ValidTo holds only the date, so any time part of ValidToDate is lost on a
        /// write and read round trip.
        /// </summary>
        private const string validToFormat = "yyyy-MM-dd";

        public string Licensee
        {
            get => licensee;
            set => licensee = value;
        }

        /// <summary>
        /// Left out of the XML; the value is stored through ValidTo.
        /// </summary>
        [XmlIgnore]
        public DateTime ValidToDate
        {
            get => validToDate;
            set => validToDate = value;
        }

        /// <summary>
        /// Parses with the invariant culture and only this exact format; any other text throws a
        /// FormatException.
        /// </summary>
        public string ValidTo
        {
            get => validToDate.ToString(validToFormat);
            set => validToDate = DateTime.ParseExact(value, new string[] { validToFormat }, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal);
        }

        public List<TSProtocolLicence> ProtocolLicences
        {
            get => protocolLicences;
            set => protocolLicences = value;
        }

        public List<TSLicencableImportExportInterfaces> ImportExportInterfaces
        {
            get => importExportInterfaces;
            set => importExportInterfaces = value;
        }

        public List<TSSerialNumberLicence> SerialNumberLicences
        {
            get => serialNumberLicences;
            set => serialNumberLicences = value;
        }

        public string AuthentCode
        {
            get => authentCode;
            set => authentCode = value;
        }

        public string ServerName
        {
            get => serverName;
            set => serverName = value;
        }

        /// <summary>
        /// Not serialized, so ReadFromXml keeps whatever the caller set; the default is the current
        /// directory.
        /// </summary>
        [XmlIgnore]
        public string LicenceFilePath
        {
            get => licenceFilePath;
            set => licenceFilePath = value;
        }

        private string licenceFilePath = ".";

        /// <summary>
        /// Only ProtocolLicences is created here; the other lists stay null until set, and
        /// BuildAuthentCode checks those two for null.
        /// </summary>
        public TSLicence()
        {
            ProtocolLicences = new List<TSProtocolLicence>();
        }

        public void SetDefaultLicence()
        {
            Licensee = "Everybody";
            ValidToDate = new DateTime(2099, 12, 31);
            ProtocolLicences = new List<TSProtocolLicence>();
            // Every protocol value gets an entry except None; the five listed ones are added with
            // true, all others with false.
            foreach (TSTerminalProtocols protocol in Enum.GetValues(typeof(TSTerminalProtocols)))
            {
                switch (protocol)
                {
                    case TSTerminalProtocols.None:
                        continue;
                    case TSTerminalProtocols.ACX:
                    case TSTerminalProtocols.TTS:
                    case TSTerminalProtocols.DCF:
                    case TSTerminalProtocols.ITX:
                    case TSTerminalProtocols.TCX:
                        ProtocolLicences.Add(new TSProtocolLicence(protocol, true));
                        continue;
                    default:
                        ProtocolLicences.Add(new TSProtocolLicence(protocol, false));
                        break;
                }
            }

            ImportExportInterfaces = new List<TSLicencableImportExportInterfaces>();
            SerialNumberLicences = new List<TSSerialNumberLicence>();
            serverName = string.Empty;
            // Built last so the code covers every value set above.
            AuthentCode = BuildAuthentCode();
        }

        /// <summary>
        /// Read the Licence Data from XML File.
        /// </summary>
        public void ReadFromXml()
        {
            // Opened read-only and shared for reading; a missing file throws before any field is
            // changed.
            FileStream fs = new FileStream(licenceFilePath + "\\" + TSLicence.FileName, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            XmlSerializer xSerializer = new XmlSerializer(this.GetType());
            TSLicence readLicence = new TSLicence();
            readLicence = (TSLicence)xSerializer.Deserialize(fs);
            fs.Close();
            // Copies each serialized field onto this instance; AuthentCode is taken as stored so
            // CheckAuthentCode can compare it afterwards.
            licensee = readLicence.Licensee;
            validToDate = readLicence.validToDate;
            protocolLicences = readLicence.ProtocolLicences;
            importExportInterfaces = readLicence.ImportExportInterfaces;
            serialNumberLicences = readLicence.serialNumberLicences;
            authentCode = readLicence.AuthentCode;
            serverName = readLicence.serverName;
        }


        /// <summary>
        /// Checks the Authent Code of the Licence Data.
        /// </summary>
        public bool CheckAuthentCode()
        {
            // True only if the stored code equals one rebuilt from the current fields.
            return AuthentCode == BuildAuthentCode();
        }

        /// <summary>
        /// Write Licence Data to XML File.
        /// </summary>
        public void WriteToXml()
        {
            // Rebuilt before serializing so the written file carries a code that matches its own
            // data.
            authentCode = BuildAuthentCode();
            XmlSerializer xSerializer = new XmlSerializer(this.GetType());
            StringBuilder stringbulid = new StringBuilder();
            XmlWriter writer = new XmlTextWriter(licenceFilePath + "\\" + TSLicence.FileName, Encoding.UTF8);
            xSerializer.Serialize(writer, this);
            writer.Close();
        }

        /// <summary>
        /// Build Authent Code.
        /// </summary>
        public string BuildAuthentCode()
        {
            // The expiry enters with date and time to the second, unlike the date-only ValidTo
            // format.
            string buildString = licensee + validToDate.ToString("dd.MM.yyyy HH:mm:ss");

            if (!String.IsNullOrEmpty(serverName))
            {
                // Skipped when null or empty, so both give the same code.
                buildString += serverName;
            }

            // Each protocol adds its name and unlimited flag, then its serial numbers and any
            // non-zero device count, in list order; reordering the list changes the hash.
            foreach (TSProtocolLicence protocolLicence in protocolLicences)
            {
                buildString = buildString + protocolLicence.Protocol.ToString() +
                              protocolLicence.IsUnLimited.ToString();

                if (protocolLicence.SerialNumbers != null)
                {
                    foreach (string serialString in protocolLicence.SerialNumbers)
                    {
                        buildString += serialString;
                    }
                }

                // A count of zero adds nothing, so it hashes the same as an entry with no count.
                if (protocolLicence.MaxDeviceCount != 0)
                {
                    buildString += protocolLicence.MaxDeviceCount.ToString().Trim();
                }
            }

            if (importExportInterfaces != null)
            {
                foreach (var importExportInterface in importExportInterfaces)
                {
                    buildString += importExportInterface.ToString();
                }
            }

            if (serialNumberLicences != null)
            {
                foreach (var serialNumberLicence in serialNumberLicences)
                {
                    buildString += serialNumberLicence.ToString();
                    buildString += serialNumberLicence.MaxCountIdCard.ToString();
                }
            }
            
            // Placeholder salt, the real value is deployment specific.
            byte[] salt = {
                0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00
            };

            // The UTF-8 bytes of the string are followed by the salt bytes in one array before
            // hashing.
            byte[] commonKeyByteArray = Encoding.UTF8.GetBytes(buildString);
            byte[] saltedKeyBytes = new byte[commonKeyByteArray.Length + salt.Length];

            for (int i = 0; i < commonKeyByteArray.Length; i++)
                saltedKeyBytes[i] = commonKeyByteArray[i];

            for (int i = 0; i < salt.Length; i++)
                saltedKeyBytes[commonKeyByteArray.Length + i] = salt[i];

            // SHA-256 yields 32 bytes, so the Base64 result is always 44 characters ending in one
            // padding sign.
            HashAlgorithm sha = new SHA256Managed();
            byte[] hashBytesJsonString = sha.ComputeHash(saltedKeyBytes);
            string hashBase64StringJsonString = Convert.ToBase64String(hashBytesJsonString);
            return hashBase64StringJsonString;
        }
    }
}
