/*
 * XML licence entry for one serial number, stored as attributes; MaxCountIdCard is 5 unless the
 * XML sets it.
 */
using System;
using System.Xml.Serialization;

namespace RENBETIX.TService.Licence.Models
{
    [Serializable]
    public class TSSerialNumberLicence
    {
        [XmlAttribute]
        public string SerialNumber { get; set; }

        [XmlAttribute]
        public int MaxCountIdCard { get; set; } = 5;
    }
}
