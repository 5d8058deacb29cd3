/*
 * Holds a ticket's halt text, primary stack in plain and XML form, name-value details and
 * exception record as a data contract, and turns it into indented XML. Save writes that XML to a
 * file after deleting any existing one, ToXml returns it as a string, and Load reads a file back
 * into a new instance. Both writers put a creation-time XML comment before the object.
 */
using CustomExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace TicketDbg
{
    [DataContract]
    class TicketInfo
    {
        string _halt = "";
        [DataMember]
        public string Halt {
            get {
                return _halt;
            }
            set {
                // The input is stored encoded, so the getter returns the TicketHeaderEncode result
                // rather than the original string.
                _halt = Utils.TicketHeaderEncode(value);
            }
        }

        [DataMember]
        public string PrimaryStack { get; set; }
        [DataMember]
        public string PrimaryStackXml { get; set; }

        [DataMember]
        public List<NameValuePair> AdditionalInformation { get; set; }

        [DataMember]
        public string ExceptionRecord { get; set; }


        /// <summary>
        /// Starts every member as an empty string or list so serialization never meets null;
        /// DataContractSerializer does not run this constructor on Load, so members absent from the
        /// file stay null.
        /// </summary>
        public TicketInfo()
        {
            Halt = "";
            PrimaryStack = "";
            PrimaryStackXml = "";
            AdditionalInformation = new List<NameValuePair>();
            ExceptionRecord = "";
        }

        public void Save(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                FileEx.DeleteWithPrejudice(fullPath);
            }
            DataContractSerializer serializer = new DataContractSerializer(typeof(TicketInfo));            
            using (XmlTextWriter writer = new XmlTextWriter(new StreamWriter(fullPath)))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteComment(String.Format(" Created on {0} ", DateTime.Now.ToTicketDateTimeString()));
                serializer.WriteObject(writer, this);
                writer.Flush();
            }
        }


        public static TicketInfo Load(string fullPath)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(TicketInfo));
            using (XmlTextReader reader = new XmlTextReader(new StreamReader(fullPath)))
            {
                // Rejects any DTD and resolves no external resources while reading.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                // False skips checking the root element name against the TicketInfo contract.
                return (TicketInfo)serializer.ReadObject(reader, false);                                
            }
        }

        public string ToXml()
        {
            string result = null;
            DataContractSerializer serializer = new DataContractSerializer(typeof(TicketInfo));
            using (MemoryStream ms = new MemoryStream(1024))
            {
                XmlTextWriter writer = new XmlTextWriter(new StreamWriter(ms));
                writer.Formatting = Formatting.Indented;
                writer.WriteComment(String.Format(" Created on {0} ", DateTime.Now.ToTicketDateTimeString()));
                serializer.WriteObject(writer, this);
                // Flush pushes the buffered text into the memory stream before it is rewound and
                // read back from the start.
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                StreamReader sr = new StreamReader(ms);
                result = sr.ReadToEnd();
            }
            return result;
        }

    }
}
