/*
 * Holds licence data for one terminal protocol, serialized to XML with Protocol and IsUnLimited as
 * attributes and the serial number list and device maximum as elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using TService;

namespace RENBETIX.TService.Licence
{
    [Serializable()]
    public class TSProtocolLicence
    {
        /// <summary>
        /// Parameterless constructor for XmlSerializer; it leaves SerialNumbers null, while the
        /// other constructor starts it as an empty list.
        /// </summary>
        public TSProtocolLicence() { }

        public TSProtocolLicence(TSTerminalProtocols prot, bool isunlimited)
        {
            this.Protocol = prot;
            this.isUnLimited = isunlimited;
            this.serialNumbers = new List<string>();
        }

        private TSTerminalProtocols protocol;
        private bool isUnLimited;
        private List<string> serialNumbers;
        /// <summary>
        /// Set by neither constructor, so 0 until assigned.
        /// </summary>
        private int maxDeviceCount;

        [XmlAttribute()]
        public TSTerminalProtocols Protocol { get => protocol; set => protocol = value; }
        [XmlAttribute()]
        public bool IsUnLimited { get => isUnLimited; set => isUnLimited = value; }
        public List<string> SerialNumbers { get => serialNumbers; set => serialNumbers = value; }
        public int MaxDeviceCount { get => maxDeviceCount; set => maxDeviceCount = value; }
    }
}
