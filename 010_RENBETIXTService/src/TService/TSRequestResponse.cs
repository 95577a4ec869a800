/*
 * Defines the XML messages that are exchanged with the service. TSAppReq carries a command, a
 * parameter, a DataSet or files, along with an ID and a priority. TSResponse refers back to that
 * ID and reports the request state, progress, data and files. XmlSerializer attributes fix the
 * element names; each class turns an instance into an XML string without a declaration and parses
 * such a string back. TSFile is the file payload that both messages share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TService
{
    using System.Xml.Schema;

    /// <summary>
    /// The root element of a serialized request is tsAppReq; XmlInclude makes the serializer aware
    /// of TSFile and List&lt;TSFile&gt;.
    /// </summary>
    [XmlRoot("tsAppReq")]
    [XmlInclude(typeof(List<TSFile>)), XmlInclude(typeof(TSFile))]
    [Serializable()]
    public class TSAppReq
    {
        public TSAppReq()
        {
            // The file list starts empty, so callers can add files without a null check.
            this.TSAppReqFiles = new List<TSFile>();
        }

        /// <summary>
        /// Parameter für ein Request mit AppReqType.Query
        /// </summary>
        [XmlElement("tsAppReqCmd")]
        public TSAppReqCmds TSAppReqCmd = TSAppReqCmds.GetAppReqState;

        /// <summary>
        /// IsNullable means a null value is written as an element marked xsi:nil instead of being
        /// left out.
        /// </summary>
        [XmlElement("tsAppReqPara", IsNullable = true)]
        public string TSAppReqPara;

        [XmlElement("tsAppReqType")]
        public TSAppReqTypes TSAppReqType = TSAppReqTypes.DataSet;

        /// <summary>
        /// Data-Set für ein Request mit AppReqType.DataSet
        /// </summary>
        [XmlElement("tsAppReqDataSet", IsNullable = true)]
        public DataSet TSAppReqDataSet;

        /// <summary>
        /// Files für ein Request mit AppReqType.File
        /// </summary>
        [XmlElement("tsAppReqFiles", IsNullable = true)]
        public List<TSFile> TSAppReqFiles;

        /// <summary>
        /// EIndeutige ID einer TSAppReq, Anwendungsabhängig
        /// </summary>
        [XmlAttribute("appReqID"), DefaultValue(0)]
        public long AppReqID;

        [XmlElement("tsAppReqPriority")]
        public int TSAppReqPriority;

        /// <summary>
        /// Typ-konformen String der TSAppReq-Klasse erstellen
        /// </summary>
        /// <returns>String of TSAppReq</returns>
        public string writeXMLString()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // Without the XML declaration, the string can be embedded in another message or sent
            // on its own.
            settings.OmitXmlDeclaration = true;
            XmlSerializer serializer = new XmlSerializer(typeof(TSAppReq));

            StringBuilder sb = new StringBuilder();
            XmlWriter tw = XmlWriter.Create(sb, settings);
            serializer.Serialize(tw, this);

            return sb.ToString();
        }

        /// <summary>
        /// Liest TSAppReq Daten aus XML-String
        /// </summary>
        /// <param name="xmlString">string of xml data</param>
        /// <returns>TSAppReq</returns>
        public TSAppReq readXMLString(string xmlString)
        {
            // The framework caches the serializer assembly generated for this constructor
            // overload, so repeated calls don't regenerate it.
            XmlSerializer deserializer = new XmlSerializer(typeof(TSAppReq));
            TextReader tr = new StringReader(xmlString);
            // Returns a new instance and leaves this one unchanged; malformed XML makes
            // Deserialize throw InvalidOperationException.
            TSAppReq reqData = (TSAppReq)deserializer.Deserialize(tr);

            return reqData;
        }
    }

    [XmlType("TSFile")]
    [Serializable()]
    public class TSFile
    {
        /// <summary>
        /// Dateiname ohne Pfad
        /// </summary>
        [XmlElement("FileName")]
        public string fileName;

        /// <summary>
        /// Dateiinhalt
        /// </summary>
        [XmlElement("FileContent")]
        public byte[] fileContent;

        /// <summary>
        /// Verzeichnisname ohne FileName, leer = RootVerzeichnis
        /// </summary>
        [XmlElement("ParentDir")]
        public string parentDir;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; all fields start empty rather than
        /// null.
        /// </summary>
        public TSFile()
        {
            this.fileName = string.Empty;
            this.parentDir = string.Empty;
            this.fileContent = new byte[0];
        }

        /// <summary>
        /// An empty parentDir means the file belongs in the root directory.
        /// </summary>
        public TSFile(string name, byte[] content)
        {
            this.fileName = name;
            this.fileContent = content;
            this.parentDir = string.Empty;
        }

        public TSFile(string name, byte[] content, string parent)
        {
            this.fileName = name;
            this.fileContent = content;
            this.parentDir = parent;
        }
    }

    [XmlRoot("tsResponse")]
    [XmlInclude(typeof(TSFile)), XmlInclude(typeof(List<TSFile>))]
    [Serializable()]
    public class TSResponse
    {
        /// <summary>
        /// Para and Error start as empty strings, so they serialize as empty elements rather than
        /// being left out.
        /// </summary>
        public TSResponse()
        {
            this.TSResponseFiles = new List<TSFile>();
            this.TSResponsePara = String.Empty;
            this.TSResponseError = String.Empty;
        }

        /// <summary>
        /// ID der TSAppReq, Anwendungsabhängig, Referenz für Response auf eine Request
        /// </summary>
        [XmlElement("tsAppReqID")]
        public long TSAppReqID;

        /// <summary>
        /// TService-Status der jew. TSAppReqID
        /// </summary>
        [XmlElement("tsAppReqState")]
        public TSAppReqStates TSAppReqState;

        /// <summary>
        /// Progress unter AppReqState = Busy/PendingProcessing
        /// </summary>
        [XmlElement("tsProgressPerCent")]
        public int TSProgressPerCent;

        [XmlElement("tsResponsePara")]
        public string TSResponsePara;

        [XmlElement("tsResponseError")]
        public string TSResponseError;

        /// <summary>
        /// A response whose type is never set reads as an error.
        /// </summary>
        [XmlElement("tsResponseType")]
        public TSResponseTypes TSResponseType = TSResponseTypes.Error;

        /// <summary>
        /// DataSet implements IXmlSerializable, so it writes its own schema and data inside this
        /// element.
        /// </summary>
        [XmlElement("tsResponseData", IsNullable = true)]
        public DataSet TSResponseData;

        /// <summary>
        /// The raw bytes are written as base64 text.
        /// </summary>
        [XmlElement("tsResponseDataRaw", IsNullable = true)]
        public byte[] TSResponseDataRaw;

        /// <summary>
        /// Without IsNullable, a null list is left out of the XML entirely.
        /// </summary>
        [XmlElement("tsResponseFiles")]
        public List<TSFile> TSResponseFiles;

        /// <summary>
        /// Typ-konformen String der TSResp-Klasse erstellen
        /// </summary>
        /// <returns>string of TSResponse</returns>
        public string writeXMLString()
        {
            // Works like TSAppReq.writeXMLString, but with tsResponse as the root.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            XmlSerializer serializer = new XmlSerializer(typeof(TSResponse));

            StringBuilder sb = new StringBuilder();
            XmlWriter tw = XmlWriter.Create(sb, settings);
            serializer.Serialize(tw, this);

            return sb.ToString();
        }

        /// <summary>
        /// Liest TSResponse Daten aus XML-String
        /// </summary>
        /// <param name="xmlString">xml string</param>
        /// <returns>TSResponse</returns>
        public TSResponse readXMLString(string xmlString)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(TSResponse));
            TextReader tr = new StringReader(xmlString);
            // Returns a new TSResponse and leaves this instance unchanged.
            TSResponse returnData = (TSResponse)deserializer.Deserialize(tr);

            return returnData;
        }
    }
}
