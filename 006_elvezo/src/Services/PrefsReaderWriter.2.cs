/*
 * Reads and edits key/value settings stored as elements with "key" and "value" attributes under
 * configuration/appSettings in an XML file. loadFromConfig must run first, because it creates the
 * document and records the file name that the save calls use. Each lookup scans the children of
 * that node and compares the "key" attribute. Only AddKey and saveToConfig write to disk.
 * UpdateKey and DeleteKey change the document in memory, so a saveToConfig call is needed
 * afterwards unless UpdateKey passes the call on to AddKey.
 */
using System.Linq;
using System.Xml;
using elvezo.Helper;

namespace elvezo.Services
{
    public class PrefsReaderWriter
    {
        private string sRootNode = "configuration/appSettings";
        private XmlDocument? xmlDoc;
        private string? sFileName;

        public void loadFromConfig(string sFile)
        {
            xmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch any external DTDs or entities that the file
            // names.
            xmlDoc.XmlResolver = null;
            try
            {
                // If Load throws, the error is logged and sFileName keeps its earlier value, so
                // later saves go to the file that was loaded before.
                xmlDoc.Load(sFile);
                sFileName = sFile;
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "loadFromConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false when appSettings is missing. Child nodes without attributes, such as
        /// comments, are skipped.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            XmlNode xmlNode = xmlDoc.SelectSingleNode(sRootNode);
            if (xmlNode == null)
                return false;
            foreach (XmlNode childrenNode in xmlNode)
            {
                if (childrenNode.Attributes != null
                && childrenNode.Attributes["key"] != null
                && childrenNode.Attributes["key"].Value == strKey)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// When the key is already present, the call is passed to UpdateKey, which does not save.
        /// AddKey and UpdateKey each hand off to the other only in the case the other one handles,
        /// so the call always ends.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            XmlNode xmlNode = xmlDoc.SelectSingleNode(sRootNode);
            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }

            if (xmlNode != null)
            {
                // A new add element with just key and value, so an empty appSettings or one that
                // starts with a comment takes the key as well.
                XmlElement newKey = xmlDoc.CreateElement("add");
                newKey.SetAttribute("key", strKey);
                newKey.SetAttribute("value", strValue);
                xmlNode.AppendChild(newKey);
            }

            try
            {
                xmlDoc.Save(sFileName);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "AddKey: " + ex.Message);
            }
        }

        public void DeleteKey(string strKey)
        {
            if (!KeyExists(strKey))
                return;

            XmlNode xmlNode = xmlDoc.SelectSingleNode(sRootNode);

            if (xmlNode != null)
            {
                // The children are copied to a list first, so removing nodes does not change the
                // live collection being enumerated. Every element with a matching key is removed.
                foreach (XmlNode childrenNode in xmlNode.ChildNodes.Cast<XmlNode>().ToList())
                {
                    if (childrenNode.Attributes != null
                    && childrenNode.Attributes["key"] != null
                        && childrenNode.Attributes["key"].Value == strKey)
                        xmlNode.RemoveChild(childrenNode);
                }
            }
        }

        public void UpdateKey(string strKey, string newValue)
        {
            if (!KeyExists(strKey))
            {
                AddKey(strKey, newValue);
                return;
            }

            XmlNode xmlNode = xmlDoc.SelectSingleNode(sRootNode);

            if (xmlNode != null)
            {
                // Every element with a matching key gets the new value.
                foreach (XmlNode childrenNode in xmlNode)
                {
                    if (childrenNode.Attributes != null
                    && childrenNode.Attributes["key"] != null
                    && childrenNode.Attributes["key"].Value == strKey)
                        childrenNode.Attributes["value"].Value = newValue;
                }
            }
        }

        public void saveToConfig()
        {
            try
            {
                xmlDoc.Save(sFileName);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "saveToConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first match, or an empty string when the key or appSettings is missing.
        /// </summary>
        public string GetValue(string strKey)
        {
            XmlNode xmlNode = xmlDoc.SelectSingleNode(sRootNode);

            if (xmlNode != null)
            {
                foreach (XmlNode childrenNode in xmlNode)
                {
                    if (childrenNode.Attributes != null
                    && childrenNode.Attributes["key"] != null
                        && childrenNode.Attributes["key"].Value == strKey)
                        return childrenNode.Attributes["value"].Value;
                }
            }
            return string.Empty;
        }
    }
}
