using System;
using System.Xml;
using Microsoft.VisualBasic;

namespace ElveZo
{
    public class SetReader
    {
        private XmlDocument xmlDoc;
        private string sFileName;

        /// <summary>
        /// The document is replaced before loading. A failed load leaves an empty document where
        /// every lookup finds nothing, and the file name is kept only from the last successful
        /// load.
        /// </summary>
        public void loadFromConfig(string sFile)
        {
            this.xmlDoc = new XmlDocument();
            try
            {
                this.xmlDoc.Load(sFile);
                this.sFileName = sFile;
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, e.Message);
            }
        }


        /// <summary>
        /// This XPath starts at the document root and element names match case-sensitively, so the
        /// root element must be exactly "configuration".
        /// </summary>
        private string sRootNode = "configuration/appSettings";
        /// <summary>
        /// Keys are compared ordinally and case-sensitively.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            XmlNode oRootNode = this.xmlDoc.SelectSingleNode(this.sRootNode);

            // Loop through each XmlNode in the XmlNodeList
            if (oRootNode != null)
                foreach (XmlNode oXmlNode in oRootNode)
                    // Check if there is an attribute by the name of 'key'
                    if ((oXmlNode.Attributes != null) && (oXmlNode.Attributes["key"] != null))
                        // Check the value of the 'key' attribute is the same
                        // as the strKey we're looking for
                        if (oXmlNode.Attributes["key"].Value == strKey)
                            return true;
            return false;
        }

        /// <summary>
        /// The file is saved only when a new node is appended. If the key already exists, the
        /// update stays in memory until saveToConfig is called.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            // The appSettings node must exist. The new entry is an add element with just 'key' and
            // 'value', so an empty appSettings or one that starts with a comment takes it as well.
            XmlNode oRoot = this.xmlDoc.SelectSingleNode(this.sRootNode);
            // AddKey and UpdateKey call each other only on opposite results of KeyExists, so the
            // pair cannot loop.
            if (this.KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }
            // Create a new setting node
            XmlElement oElement = this.xmlDoc.CreateElement("add");

            // Set the 'key' attribute's value
            oElement.SetAttribute("key", strKey);

            // Set the 'value' attribute's value
            oElement.SetAttribute("value", strValue);
            // Add the node under the 'appSettings' node
            oRoot.AppendChild(oElement);
            // A failed save is only logged, and the appended node stays in the in-memory document.
            try
            {
                this.xmlDoc.Save(this.sFileName);
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, e.Message);
            }
        }

        /// <summary>
        /// This changes only the in-memory document; call saveToConfig to write it.
        /// </summary>
        public void DeleteKey(string strKey)
        {
            // Check the key exists first
            if (this.KeyExists(strKey) == false) return;
            XmlNode oRootNode = this.xmlDoc.SelectSingleNode(this.sRootNode);

            // Loop through each XmlNode in the XmlNodeList
            if (oRootNode != null)
                foreach (XmlNode oXmlNode in oRootNode)
                    // Check the 'key' attribute exists
                    if ((oXmlNode.Attributes != null) && (oXmlNode.Attributes["key"] != null))
                        // See if the 'key' attribute's value is the same as
                        // the strKey attribute we're looking for
                        if (oXmlNode.Attributes["key"].Value == strKey)
                            // We've found it - delete this node
                            oRootNode.RemoveChild(oXmlNode);

        }

        /// <summary>
        /// Every node whose key matches gets the new value, in memory only. A missing key goes
        /// through AddKey, which does save.
        /// </summary>
        public void UpdateKey(string strKey, string newValue)
        {
            // Check the key exists first
            if (this.KeyExists(strKey) == false)
            {
                AddKey(strKey, newValue);
                return;
            }
            XmlNode oRootNode = this.xmlDoc.SelectSingleNode(this.sRootNode);

            // Loop through each XmlNode in the XmlNodeList
            if (oRootNode != null)
                foreach (XmlNode oXmlNode in oRootNode)
                    // Check the 'key' attribute exists
                    if ((oXmlNode.Attributes != null) && (oXmlNode.Attributes["key"] != null))
                        // See if the 'key' attribute's value is the same as
                        // the strKey attribute we're looking for
                        if (oXmlNode.Attributes["key"].Value == strKey)
                            // We've found it - update the 'value' attribute's
                            // with the new setting.
                            oXmlNode.Attributes["value"].Value = newValue;

        }

        /// <summary>
        /// The file written is the one from the last successful load.
        /// </summary>
        public void saveToConfig()
        {
            try
            {
                this.xmlDoc.Save(this.sFileName);
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, e.Message);
            }
        }

        /// <summary>
        /// The first matching node wins. An existing key with an empty value also returns an empty
        /// string.
        /// </summary>
        public string GetValue(string strKey)
        {
            XmlNode oRootNode = this.xmlDoc.SelectSingleNode(this.sRootNode);

            // Loop through each XmlNode in the XmlNodeList
            if (oRootNode != null)
                foreach (XmlNode oXmlNode in oRootNode)
                    // Check the 'key' attribute exists
                    if ((oXmlNode.Attributes != null) && (oXmlNode.Attributes["key"] != null))
                        // See if the 'key' attribute's value is the same as
                        // the strKey attribute we're looking for
                        if (oXmlNode.Attributes["key"].Value == strKey)
                            // We've found it - return it's matching 'value' attribute value
                            return oXmlNode.Attributes["value"].Value;
            // In this function we're getting a value from the appsettings
            // for the desired Key. If we don't find it, we simply return
            // an empty string

            return string.Empty;

        }
    }
}
