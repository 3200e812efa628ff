using System;
using System.Linq;
using System.Xml;
using elvezo.Helper;

namespace elvezo.Services
{
    /// <summary>
    /// Reads and edits child elements of configuration/appSettings, matching on a key attribute and
    /// keeping the text in a value attribute. Every other method assumes loadFromConfig was called
    /// first.
    /// </summary>
    public class PrefsReaderWriter
    {
        // This class reads and writes to an XML config

        XmlDocument xmlDoc;
        String sRootNode = "configuration/appSettings";
        string sFileName;

        /// <summary>
        /// Handles passing XML document from a string path.
        /// </summary>
        /// <param name="sFile"></param>
        public void loadFromConfig(string sFile)
        {
            xmlDoc = new XmlDocument();
            // A null resolver stops the document from fetching external DTDs or entities while
            // loading.
            xmlDoc.XmlResolver = null;
            try
            {
                // On failure the document stays empty and sFileName keeps its earlier value. Later
                // lookups then find no root node, so KeyExists returns false and GetValue returns
                // an empty string.
                xmlDoc.Load(sFile);
                sFileName = sFile;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "loadFromConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Boolean check to see if a given key exists.
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public bool KeyExists(string strKey)
        {
            // Select the fav node with the matching str type attribute value.
            XmlNode xmlSearchNode = xmlDoc.SelectSingleNode(sRootNode);

            bool exists = false;

            // Keys are compared ordinally and case-sensitively. Children without attributes, such
            // as comments, are skipped.
            if (xmlSearchNode != null)
            {
                // Iterate thru and find key matching
                foreach (XmlNode itemNode in xmlSearchNode)
                {
                    // Get the key node's attribute named "key".
                    if (itemNode.Attributes != null && itemNode.Attributes["key"] != null)
                    {
                        // If this is the node being looked for, note it.
                        if (itemNode.Attributes["key"].Value == strKey)
                        {
                            exists = true;
                        }
                    }
                }
            }

            return exists;
        }

        /// <summary>
        /// To add a new key value to the section <appSettings> of the XML config file
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        public void AddKey(string strKey, string strValue)
        {
            // Create a new node node.
            XmlNode rootNode = xmlDoc.SelectSingleNode(sRootNode);

            // AddKey and UpdateKey call each other for the opposite case. The KeyExists check on
            // each side stops this after one hop.
            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }
            else
            {
                if (rootNode != null)
                {
                    // A new add element with just key and value, so an empty appSettings or one
                    // that starts with a comment takes the key as well.
                    XmlElement newNode = xmlDoc.CreateElement("add");
                    newNode.SetAttribute("key", strKey);
                    newNode.SetAttribute("value", strValue);
                    // Add the node to the document.
                    rootNode.AppendChild(newNode);
                }
            }

            try
            {
                // Only a real insert reaches this save. An existing key goes to UpdateKey, which
                // changes the document in memory only.
                xmlDoc.Save(sFileName);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "AddKey: " + ex.Message);
            }
        }

        /// <summary>
        /// To delete a key with value to the section <appSettings> of the XML config file
        /// </summary>
        /// <param name="strKey"></param>
        public void DeleteKey(string strKey)
        {
            // Select the fav node with the matching str type attribute value.
            XmlNode xmlSearchNode = xmlDoc.SelectSingleNode(sRootNode);

            // Changes only the in-memory document; call saveToConfig to write it out.
            if (KeyExists(strKey) == false) return;
            if (xmlSearchNode != null)
            {
                // Iterate thru and find node to delete
                foreach (XmlNode itemNode in xmlSearchNode.ChildNodes.Cast<XmlNode>().ToList())
                {
                    // Get the node's attribute named "key".
                    if (itemNode.Attributes != null && itemNode.Attributes["key"] != null)
                    {
                        // If this is the node to be deleted, delete it!
                        if (itemNode.Attributes["key"].Value == strKey)
                        {
                            xmlSearchNode.RemoveChild(itemNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// To update any key with a value to the section <appSettings> of the XML config file
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="newValue"></param>
        public void UpdateKey(string strKey, string newValue)
        {
            if (KeyExists(strKey) == false)
            {
                AddKey(strKey, newValue);
                return;
            }

            // Select the fav node with the matching str type attribute value.
            XmlNode xmlKeyNode = xmlDoc.SelectSingleNode(sRootNode);

            if (xmlKeyNode != null)
            {
                // Iterate thru and find node to update
                foreach (XmlNode itemNode in xmlKeyNode)
                {
                    // Get the node's attribute named "key".
                    if (itemNode.Attributes != null && itemNode.Attributes["key"] != null)
                    {
                        // If this is the node to be updated, set its value.
                        if (itemNode.Attributes["key"].Value == strKey)
                        {
                            // Every node with a matching key is updated, not just the first. The
                            // change stays in memory until saveToConfig is called.
                            itemNode.Attributes["value"].Value = newValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// To save backup to the section <appSettings> of the XML config file
        /// </summary>
        public void saveToConfig()
        {
            // Save errors, including a missing file name after a failed load, are logged as
            // warnings and not rethrown.
            try
            {
                xmlDoc.Save(sFileName);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "saveToConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// To read a key with value to the section of an XML config file
        /// </summary>
        /// <param name="strKey"></param>
        public string GetValue(string strKey)
        {
            // Select the fav node with the matching str type attribute value.
            XmlNode xmlSearchNode = xmlDoc.SelectSingleNode(sRootNode);

            if (xmlSearchNode != null)
            {
                // Iterate thru and find node to read
                foreach (XmlNode itemNode in xmlSearchNode)
                {
                    // Get the node's attribute named "key".
                    if (itemNode.Attributes != null && itemNode.Attributes["key"] != null)
                    {
                        // If this is the node being looked for, return its value.
                        if (itemNode.Attributes["key"].Value == strKey)
                        {
                            // Returns the first match. A missing key and a stored empty value both
                            // come back as an empty string.
                            return itemNode.Attributes["value"].Value;
                        }
                    }
                }
            }

            return string.Empty;
        }
    }
}
