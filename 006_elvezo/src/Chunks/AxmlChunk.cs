/*
 * Wraps a chunk whose bytes hold a UTF-8 XML document with a BWav_Indexes root; the constructors
 * build it as sibling runs of BWav_Index, BWav_Start, BWav_Time and BWav_Description elements, and
 * the accessors read and change them by position. The Xml property is the single gateway: its
 * getter decodes data, and its setter normalizes text through FormatXml before re-encoding it and
 * updating len. Each reader and setter re-parses Xml into a fresh XmlDocument and picks the nth
 * element of one tag. The setters write back through SaveXML2Bytes, so no parsed state is kept
 * between calls.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using elvezo.Helper;

namespace elvezo.Chunks
{
    class AxmlChunk : Chunk
    {
        /// <summary>
        /// Takes over the fields of a chunk read elsewhere and shares its data array, then repairs
        /// text that lacks an XML declaration and re-serializes it; aligment is not copied and
        /// keeps its default.
        /// </summary>
        public AxmlChunk(Chunk source) :
            base()
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;

            // Reading Xml decodes data as UTF-8 and drops NUL characters, so trimming leaves just
            // the markup.
            string xml = Xml.Trim();

            // The length check guarantees that the five-character Substring below stays within the
            // text; text of four characters or fewer goes straight to FormatXml.
            if (xml.Length > 4)
            {
                string header = "<?xml";
                if (xml.Substring(0, header.Length).CompareTo(header) != 0)
                {
                    // Anything before the root start tag is discarded, and a UTF-8 declaration is
                    // put in front of the tag.
                    int startTagPos = xml.IndexOf("<BWav_Indexes>");
                    if (startTagPos >= 0)
                    {
                        xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                            xml.Substring(startTagPos);
                    }
                    else
                    {
                        // Without a recognizable root tag, the content is replaced by a default
                        // single-entry document.
                        xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<BWav_Indexes>\r\n<BWav_Index>01</BWav_Index>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>\r\n</BWav_Indexes>\r\n";

                    }

                    // The setter stores this repaired text.
                    Xml = xml;
                }
            }
            // Runs the stored text through FormatXml once more; since the setter formats as well,
            // the result is the XElement serialization of the root element.
            Xml = FormatXml(Xml);
        }
         
        /// <summary>
        /// Builds a fresh one-entry chunk; each character becomes one byte via Convert.ToByte,
        /// which works because the template is plain ASCII, so len is the character count.
        /// </summary>
        public AxmlChunk()
            : base()
        {
            signature = "axml";
            position = 0;
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<BWav_Indexes>\r\n<BWav_Index>01</BWav_Index>\r\n<BWav_Start>0:00</BWav_Start>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>\r\n</BWav_Indexes>\r\n";
            xml = FormatXml(xml);
            StringBuilder xmlString = new StringBuilder(xml);
            len = xmlString.Length;
            data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                data[i] = System.Convert.ToByte(xmlString[i]);
            }
        }

        /// <summary>
        /// Builds a chunk with indexes entries as siblings under one root; a value of 1 or less
        /// yields a single entry.
        /// </summary>
        public AxmlChunk(int indexes)
            : base()
        {
            signature = "axml";
            position = 0;
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<BWav_Indexes>\r\n" +
                "<BWav_Index>01</BWav_Index>\r\n" +
                "<BWav_Start>0:00</BWav_Start>\r\n" +
                "<BWav_Time>0:00</BWav_Time>\r\n" +
                "<BWav_Description>test</BWav_Description>";
            if (indexes > 1)
            {
                // Entries after the first are numbered index + 1 without zero padding, so indexes
                // = 3 gives BWav_Index values 01, 2 and 3.
                for (int index = 1; index < indexes; index++)
                {
                    xml += "\r\n";
                    xml += "<BWav_Index>" + (index + 1) +
                        "</BWav_Index>\r\n" +
                        "<BWav_Start>0:00</BWav_Start>\r\n" +
                        "<BWav_Time>0:00</BWav_Time>\r\n" +
                        "<BWav_Description>test</BWav_Description>";
                }
            }
            xml += "\r\n</BWav_Indexes>\r\n";
            xml = FormatXml(xml);
            StringBuilder xmlString = new StringBuilder(xml);
            len = xmlString.Length;
            data = new byte[len];
            // One byte per character holds here because the template and the decimal entry numbers
            // are all ASCII.
            for (int i = 0; i < len; i++)
            {
                data[i] = System.Convert.ToByte(xmlString[i]);
            }
        }

        /// <summary>
        /// Text view of data; every text update reaches the byte array and len through this setter.
        /// </summary>
        public string Xml
        {
            get
            {
                if (len == 0)
                {
                    return "";
                }
                else
                {
                    // The whole data array is decoded, not just len bytes, and NUL characters are
                    // removed below, so zero padding disappears; the two-byte empty block decodes
                    // to two NULs and is returned as an empty string.
                    string ret = System.Text.Encoding.UTF8.GetString(data);
                    // A declared utf-16 encoding is rewritten, case-insensitively, to utf-8 so the
                    // label matches the UTF-8 decoding just done.
                    ret = Utils.ReplaceString(ret, "utf-16", "utf-8",
                        StringComparison.InvariantCultureIgnoreCase);
                    return ret.Replace("\0", "");
                }
            }
            set
            {
                // The stored text is derived from value, and an empty value resets the block to
                // two zero bytes.
                len = value.Length;
                // len first holds the character count only to choose the branch; after encoding it
                // becomes the UTF-8 byte count, so the 8-character value <a>é</a> ends up as 9
                // bytes.
                if (len > 0)
                {
                    string xml = value;
                    xml = Utils.ReplaceString(xml, "utf-16", "utf-8",
                        StringComparison.InvariantCultureIgnoreCase);
                    // A standalone="yes" attribute is removed, matched case-insensitively.
                    xml = Utils.ReplaceString(xml, " standalone=\"yes\"", "",
                        StringComparison.InvariantCultureIgnoreCase);
                    data = System.Text.Encoding.UTF8.GetBytes(FormatXml(xml));
                    len = data.Length;
                }
                else
                {
                    len = 2;
                    data = new byte[2];
                    data[0] = 0x00;
                    data[1] = 0x00;
                }
            }
        }
        /// <summary>
        /// Re-serializes xml through XElement, which yields the root element alone, indented,
        /// without any XML declaration; text that fails to parse is returned unchanged, so no parse
        /// exception leaves this method.
        /// </summary>
        public string FormatXml(string xml)
        {
            try
            {
                return System.Xml.Linq.XElement.Parse(xml).ToString();
            }
            catch (System.Exception)
            {
                return xml;
            }
        }

        /// <summary>
        /// Counts the BWav_Index children of the root; a parse failure or a missing root is caught
        /// and reported as 0 entries.
        /// </summary>
        public int Indexes
        {
            get
            {
                try
                {
                    System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                    xmlDocument.LoadXml(Xml);
                    // Called on the document, this matches only a root element named BWav_Indexes;
                    // if there is none it returns null, and the next line throws into the catch.
                    System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                        "BWav_Indexes");
                    System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Index");
                    return items.Count;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the inner text of the index-th BWav_Description under the root, or an empty
        /// string for a negative or too-large index; unlike Indexes, a parse failure or a missing
        /// root is not caught.
        /// </summary>
        public string Description(int index)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Description");
            if (index < 0 || index >= items.Count)
            {
                return "";
            }
            else
            {
                return items[index].InnerText;
            }
        }

        /// <summary>
        /// Joins every description with CRLF between them but not after the last, counting by
        /// BWav_Index; entries "a" and "b" give "a\r\nb", missing descriptions add empty strings,
        /// and each Description call parses Xml again.
        /// </summary>
        public string FullDescription
        {
            get
            {
                string ret = "";
                int count = Indexes;
                for (int i = 0; i < count; i++)
                {
                    ret += Description(i);
                    if (i < count - 1) { ret += "\r\n"; }
                }
                return ret;
            }
        }

        /// <summary>
        /// Same lookup as Description, but over BWav_Start elements.
        /// </summary>
        public string Start(int index)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Start");
            if (index < 0 || index >= items.Count)
            {
                return "";
            }
            else
            {
                return items[index].InnerText;
            }
        }

        /// <summary>
        /// Same lookup as Description, but over BWav_Time elements.
        /// </summary>
        public string Time(int index)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Time");
            if (index < 0 || index >= items.Count)
            {
                return "";
            }
            else
            {
                return items[index].InnerText;
            }
        }

        /// <summary>
        /// Replaces the index-th description and re-encodes the document; it returns false and
        /// changes nothing when the index is out of range or the current description is empty, so
        /// an entry with an empty description cannot be updated here.
        /// </summary>
        public bool SetDescription(int index, string description)
        {
            string strPrevDescription = "";
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Description");
            if (index >= 0 && index < items.Count)
            {
                strPrevDescription = items[index].InnerText;
            }
            // An out-of-range index leaves strPrevDescription empty, so this return also ensures
            // that items[index] below is reached only for a valid index.
            if (strPrevDescription.Length == 0) { return false; }
            items[index].InnerText = description;

            return SaveXML2Bytes(xmlDocument);
        }

        /// <summary>
        /// Discards all existing entries and writes one entry with the trimmed description, written
        /// as a single space when empty, and start 0:00, then sets its time; the result is
        /// SetTime's, which succeeds because the new entry's time is non-empty.
        /// </summary>
        public bool SetFullDescription(string description, string time)
        {
            string desc = description.Trim();
            string xmlString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                "<BWav_Indexes>\r\n" +
                                "<BWav_Index>01</BWav_Index>\r\n" +
                                "<BWav_Start>0:00</BWav_Start>\r\n" +
                                "<BWav_Time>0:00</BWav_Time>\r\n" +
                                "<BWav_Description>";
            // Markup characters in the description are escaped before it is inserted.
            xmlString += desc.Length > 0 ? System.Security.SecurityElement.Escape(desc) : " ";
            xmlString += "</BWav_Description>\r\n" +
                        "</BWav_Indexes>\r\n";
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // If the built string does not parse, FormatXml returns it unchanged and LoadXml
            // throws to the caller.
            xmlDocument.LoadXml(FormatXml(xmlString));
            bool bRet = false;
            if (SaveXML2Bytes(xmlDocument))
            {
                bRet = SetTime(0, time);
            }
            return bRet;
        }
        /// <summary>
        /// Works like the two-argument overload, but first strips the characters
        /// Utils.RemoveIllegalCharactersFromXML rejects and also sets the start; the time is
        /// written only if setting the start succeeded, and each step re-reads the bytes the
        /// previous step saved.
        /// </summary>
        public bool SetFullDescription(string description, string start, string time)
        {
            string desc = description.Trim();
            desc = Utils.RemoveIllegalCharactersFromXML(desc);
            string xmlString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                "<BWav_Indexes>\r\n" +
                                "<BWav_Index>01</BWav_Index>\r\n" +
                                "<BWav_Start>0:00</BWav_Start>\r\n" +
                                "<BWav_Time>0:00</BWav_Time>\r\n" +
                                "<BWav_Description>";
            xmlString += desc.Length > 0 ? System.Security.SecurityElement.Escape(desc) : " ";
            xmlString += "</BWav_Description>\r\n" +
                        "</BWav_Indexes>\r\n";
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(FormatXml(xmlString));
            bool bRet = false;
            if (SaveXML2Bytes(xmlDocument))
            {
                bRet = SetStart(0, start);
                if (bRet)
                {
                    bRet = SetTime(0, time);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Same guarded replacement as SetDescription, over BWav_Time: false for an out-of-range
        /// index or an empty current value, otherwise the new text is saved.
        /// </summary>
        public bool SetTime(int index, string time)
        {
            string strPrevTime = "";
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Time");
            if (index >= 0 && index < items.Count)
            {
                strPrevTime = items[index].InnerText;
            }
            if (strPrevTime.Length == 0) { return false; }
            items[index].InnerText = time;

            return SaveXML2Bytes(xmlDocument);
        }

        /// <summary>
        /// Same as SetTime, but over BWav_Start elements; the parameter named time carries the
        /// start value.
        /// </summary>
        public bool SetStart(int index, string time)
        {
            string strPrevTime = "";
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(Xml);
            System.Xml.XmlNode xmlnodes = xmlDocument.SelectSingleNode(
                "BWav_Indexes");
            System.Xml.XmlNodeList items = xmlnodes.SelectNodes("BWav_Start");
            if (index >= 0 && index < items.Count)
            {
                strPrevTime = items[index].InnerText;
            }
            if (strPrevTime.Length == 0) { return false; }
            items[index].InnerText = time;

            return SaveXML2Bytes(xmlDocument);
        }

        /// <summary>
        /// Serializes the document and normalizes it through FormatXml, which drops the declaration
        /// when the text parses, then stores the UTF-8 bytes with len set from their count; every
        /// path that does not throw returns true.
        /// </summary>
        public bool SaveXML2Bytes(System.Xml.XmlDocument xmlDoc)
        {
            data = System.Text.Encoding.UTF8.GetBytes(FormatXml(xmlDoc.OuterXml));
            len = data.Length;
            return true;
        }
    }
}
