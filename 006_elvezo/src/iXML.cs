/*
 * Wraps an XmlDocument holding iXML metadata under a BWFXML root. loadFromMemory parses the bytes
 * and sets the declaration to UTF-8, and every other member reads or edits that document, so it
 * must run first. The key methods work on children of BWFXML, GetValue and SetValue work under any
 * XPath parent, the Steinberg methods manage NAME/TYPE/VALUE entries under STEINBERG/ATTR_LIST,
 * and the track methods read TRACK_LIST. saveToString writes the edited document back to text.
 */
using elvezo.Helper;
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace elvezo
{
    [Serializable]
    public class iXML
    {
        XmlDocument xmlDoc;
        string sBWFXMLNode = "BWFXML";
        /// <summary>
        /// These XPath strings are evaluated from the document node, so "BWFXML" matches only a
        /// root element of that name.
        /// </summary>
        string sBWFNode = "BWFXML/BEXT";
        string sSteinbergNode = "BWFXML/STEINBERG";
        string sSteinbergRoot = "BWFXML/STEINBERG/ATTR_LIST";
        string sSteinbergList = "BWFXML/STEINBERG/ATTR_LIST/ATTR";
        string sTrackList = "BWFXML/TRACK_LIST/TRACK";

        /// <summary>
        /// Clearing XmlResolver stops the parser from fetching external DTDs or entities, and the
        /// StreamReader detects the text encoding from a byte order mark. Parse errors are only
        /// logged and leave an empty document.
        /// </summary>
        public void loadFromMemory(byte[] btSource)
        {
            xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                var destStream = new MemoryStream(btSource);
                using (StreamReader reader = new StreamReader(destStream, true))
                {
                    xmlDoc.Load(reader);
                }
                // An empty document has no FirstChild, which throws here and is caught below.
                if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                {
                    ((XmlDeclaration)xmlDoc.FirstChild).Encoding = "UTF-8";
                }
                else
                {
                    XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                    xmldecl.Encoding = "UTF-8";  // Set the encoding to "UTF-8"
                    // The new declaration goes before the root element, so it becomes the first
                    // node when saved.
                    xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);  // Insert the XML declaration at the beginning
                }
            }
            catch(Exception ex)
            {
                 Utils.LogWrite(LogEventType.Error, "iXML: loadFromMemory(): " + ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Chunks/iXML.cs", "loadFromMemory", 68);

            }
        }

        /// <summary>
        /// Besides answering, this has a side effect: when no root BWFXML element exists, it
        /// appends an empty BWFXML child to whatever root element is present, unless one is already
        /// there, and returns false.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            var node = xmlDoc.SelectSingleNode(sBWFXMLNode);
            if (node == null)
            {
                XmlNode item = xmlDoc.DocumentElement as XmlNode;

                if (item == null)
                    return false;

                XmlElement xe1 = xmlDoc.CreateElement(sBWFXMLNode);
                xe1.InnerText = "";
                if (item[sBWFXMLNode] == null)
                    item.AppendChild(xe1);

                return false;
            }
            // Only direct children of BWFXML are compared, by exact, case-sensitive name.
            foreach (XmlNode iXMLChunk in node)
            {
                if (iXMLChunk.Name == strKey)
                    return true;

            }
            return false;
        }

        /// <summary>
        /// An existing key is routed to UpdateKey; a new key is appended to the root element as a
        /// text element.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }

            XmlNode item = xmlDoc.DocumentElement as XmlNode;

            if (item == null)
                return;

            XmlElement xe = xmlDoc.CreateElement(strKey);
            xe.InnerText = strValue;
            item.AppendChild(xe);
        }

        /// <summary>
        /// The new element always goes under BWFXML/STEINBERG, whatever parent is passed; an
        /// existing strKey there is left unchanged, and nothing is added if STEINBERG is absent.
        /// </summary>
        public void AddSubkey(string parent, string strKey, string strValue)
        {
            AddKey(parent, "");

            if (SubkeyExists(sSteinbergNode, strKey))
                return;

            XmlNode item = xmlDoc.SelectSingleNode(sSteinbergNode);
            if (item == null)
                return;

            XmlElement xe = xmlDoc.CreateElement(strKey);
            xe.InnerText = strValue;
            item.AppendChild(xe);
        }

        /// <summary>
        /// Checks only the direct children of the node at the given XPath.
        /// </summary>
        public bool SubkeyExists(string parent, string strKey)
        {
            var node = xmlDoc.SelectSingleNode(parent);
            if (node == null)
                return false;

            foreach (XmlNode iXMLChunk in node)
            {
                if (iXMLChunk.Name == strKey)
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Existence is checked under BWFXML, and removal searches BWFXML as well.
        /// Only the first match is removed.
        /// </summary>
        public void DeleteKey(string strKey)
        {
            if (!KeyExists(strKey))
                return;

            string toConnect = sBWFXMLNode;
            if (strKey == "TRACK_LIST")
            {
                toConnect = sBWFXMLNode;
            }
            XmlNode item = xmlDoc.SelectSingleNode(toConnect);
            if (item == null)
                return;

            foreach (XmlNode iXMLChunk in item)
            {
                if (iXMLChunk.Name == strKey)
                {
                    // Returning right after RemoveChild avoids continuing to enumerate a child
                    // list that has just changed.
                    item.RemoveChild(iXMLChunk);
                    return;
                }
            }
        }

        /// <summary>
        /// A missing key is added instead. A present key is searched under BWFXML/BEXT, or under
        /// BWFXML for TRACK_LIST, and only the first match is changed; a key found under BWFXML but
        /// not under BEXT keeps its value.
        /// </summary>
        public void UpdateKey(string strKey, string newValue)
        {
            if (!KeyExists(strKey))
            {
                AddKey(strKey, newValue);
                return;
            }
            string toConnect = sBWFNode;
            if (strKey == "TRACK_LIST")
            {
                toConnect = sBWFXMLNode;
            }
            XmlNode item = xmlDoc.SelectSingleNode(toConnect);
            if (item == null)
                return;

            foreach (XmlNode iXMLChunk in item)
            {
                if (iXMLChunk == null)
                    continue;

                if (iXMLChunk.Name == strKey)
                {
                    // Setting InnerText replaces all child nodes of the element with a single text
                    // node.
                    iXMLChunk.InnerText = newValue;
                    return;
                }
            }
        }

        public string saveToString()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                var sw = new StringWriter(sb);
                xmlDoc.Save(sw);
                sw.Flush();
                return sb.ToString();
            } catch(Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "saveToStrig: " + ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Chunks/iXML.cs", "saveToString", 240);
            }
            // Returned when serialising fails, which includes the case where no document has been
            // loaded.
            return string.Empty;
        }

        /// <summary>
        /// Returns the text of the first direct child with that name; a missing path, a missing key
        /// and an empty element all give an empty string.
        /// </summary>
        public string GetValue(string strKey, string path)
        {
            var node = xmlDoc.SelectSingleNode(path);
            if (node == null)
                return string.Empty;

            foreach (XmlNode iXMLChunk in node)
            {
                if (iXMLChunk.Name == strKey)
                {
                    return iXMLChunk.InnerText;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Updates the first matching child or appends a new one, and returns the value; when the
        /// path is missing nothing is written and an empty string is returned.
        /// </summary>
        public string SetValue(string strKey, string path, string value)
        {
            var node = xmlDoc.SelectSingleNode(path);
            if (node == null)
                return string.Empty;

            foreach (XmlNode iXMLChunk in node)
            {
                if (iXMLChunk.Name == strKey)
                {
                    iXMLChunk.InnerText = value;
                    return value;
                }
            }

            var xmlElement = xmlDoc.CreateElement(strKey);
            xmlElement.InnerText = value;
            node.AppendChild(xmlElement);
            return value;
        }
        /// <summary>
        /// Scans every ATTR element and returns the VALUE text of the first one whose NAME matches
        /// and that has a VALUE.
        /// </summary>
        public string GetSteinbergValue(string strKey)
        {
            var attributeNodes = xmlDoc.SelectNodes(sSteinbergList);
            if (attributeNodes == null)
                return string.Empty;

            foreach (XmlNode attributeNode in attributeNodes)
            {
                if (attributeNode["NAME"] != null)
                {
                    string attributeName = attributeNode["NAME"].InnerText;

                    if (attributeName == strKey)
                    {
                        if (attributeNode["VALUE"] != null)
                        {
                            string attributeValue = attributeNode["VALUE"].InnerText.ToString();

                            return attributeValue;
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Changes the first matching ATTR that has a VALUE; otherwise it builds a new ATTR. It
        /// returns an empty string, and adds nothing, when ATTR_LIST is missing.
        /// </summary>
        public string SetSteinbergValue(string strKey, string strValue)
        {
            var attributeNodes = xmlDoc.SelectNodes(sSteinbergList);
            if (attributeNodes != null)
            {
                foreach (XmlNode attributeNode in attributeNodes)
                {
                    if (attributeNode["NAME"] != null)
                    {
                        string attributeName = attributeNode["NAME"].InnerText;

                        if (attributeName == strKey)
                        {
                            if (attributeNode["VALUE"] != null)
                            {
                                attributeNode["VALUE"].InnerText = strValue;
                                return strValue;
                            }
                        }
                    }
                }
            }

            var xmlElement = xmlDoc.CreateElement("ATTR");

            var xmlElement2 = xmlDoc.CreateElement("NAME");
            xmlElement2.InnerText = strKey;
            xmlElement.AppendChild(xmlElement2);

            // TYPE is "int" only when the whole value parses as an Int32; for example, "48" gives
            // int, while "4.8" and "" give string.
            int intParse; string isInt = int.TryParse(strValue, out intParse) ? "int" : "string";
            var xmlElement3 = xmlDoc.CreateElement("TYPE");
            xmlElement3.InnerText = isInt;
            xmlElement.AppendChild(xmlElement3);

            var xmlElement4 = xmlDoc.CreateElement("VALUE");
            xmlElement4.InnerText = strValue;
            xmlElement.AppendChild(xmlElement4);

            var node = xmlDoc.SelectSingleNode(sSteinbergRoot);

            if (node == null)
                return string.Empty;

            node.AppendChild(xmlElement);
            return strValue;
        }

        /// <summary>
        /// Returns the TRACK_LIST elements themselves, not their TRACK children.
        /// </summary>
        public XmlNodeList GetTrackList()
        {
            return xmlDoc.SelectNodes("BWFXML/TRACK_LIST");
        }

        public void RemoveTrackList()
        {
            // Through UpdateKey, an empty value clears every child of TRACK_LIST but keeps the
            // element; if TRACK_LIST is missing, an empty one is added.
            UpdateKey("TRACK_LIST", "");
        }

        /// <summary>
        /// TRACK_COUNT comes from the last TRACK_LIST that has one, and Convert.ToInt32 throws on
        /// non-numeric text. TRACK elements without CHANNEL_INDEX are skipped and not counted. For
        /// example, a count of 2 with tracks (1, Boom) and (2, Mix) gives "TRK1=Boom\nTRK2=Mix"; a
        /// count of 0 gives an empty string.
        /// </summary>
        public string GetTrackNameValue(string strKey)
        {
            var node1 = xmlDoc.SelectNodes("BWFXML/TRACK_LIST");
            if (node1 == null)
                return string.Empty;

            int count = 1;
            int trackCount = 0;
            foreach (XmlNode iXMLChunk in node1)
            {
                if (iXMLChunk["TRACK_COUNT"] != null)
                {
                    trackCount = Convert.ToInt32(iXMLChunk["TRACK_COUNT"].InnerText);
                }
            }

            var node = xmlDoc.SelectNodes(sTrackList);
            if (node == null)
                return string.Empty;
            string trackNames = "";

                foreach (XmlNode iXMLChunk in node)
            {
                // count starts at 1, so this stops once trackCount indexed tracks have been added.
                if (count == trackCount + 1)
                    break;

                if (iXMLChunk["CHANNEL_INDEX"] != null)
                {
                    trackNames += "TRK"+ iXMLChunk["CHANNEL_INDEX"].InnerText.ToString();
                    if (iXMLChunk["NAME"] != null)
                    {
                        trackNames += "="+iXMLChunk["NAME"].InnerText.ToString();
                    }
                    if(count != trackCount)
                        trackNames += "\n";
                    count++;
                }
            }
            // TrimEnd also removes a trailing newline left when fewer indexed tracks exist than
            // TRACK_COUNT.
            return trackNames.TrimEnd();
        }

    }
}
