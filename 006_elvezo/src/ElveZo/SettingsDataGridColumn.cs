namespace ElveZo
{
    /// <summary>
    /// Структура настроек отображения колонки грида.
    /// </summary>
    public class SettingsDataGridColumn
    {
        /// <summary>
        /// Видимость колонки.
        /// </summary>
        public bool Visilibity { get; set; }
        /// <summary>
        /// Отображаемое имя.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Порядок вывода.
        /// </summary>
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Ширина вывода.
        /// </summary>
        public double DisplayWidth { get; set; }
        /// <summary>
        /// Инициализация значений.
        /// </summary>
        public SettingsDataGridColumn()
        {
            // These defaults match the values FromString uses for keys absent from the string.
            Visilibity = true;
            DisplayName = "";
            DisplayOrder = -1;
            DisplayWidth = -1.0f;
        }
        /// <summary>
        /// Преобразование в строку.
        /// </summary>
        /// <returns>
        /// Строка, содержащая настройки отображения колонки.
        /// </returns>
        public override string ToString()
        {
            // Width is written with two decimals, e.g. 120.456 becomes "120.46". It is formatted
            // here and parsed in FromString with the current culture.
            return string.Format("Visilibity={0}\tDisplayName={1}\tDisplayOrder={2}\tDisplayWidth={3}",Visilibity,DisplayName,DisplayOrder,DisplayWidth.ToString("f2"));
        }
        /// <summary>
        /// Восстановление настроек из строки.
        /// </summary>
        /// <param name="val">
        /// Строка, содержащая настройки отображения колонки.
        /// </param>
        /// <returns>
        /// выполненоли преобразование
        /// </returns>
        public bool FromString(string val)
        {
            try
            {
                bool vis = true;
                string name = "";
                int order = -1;
                double width = -1.0f;

                // The fields are separated by the tabs written by ToString.
                string[] parts = val.Split(new char[] { '\t' });
                foreach (string s in parts)
                {
                    string[] t = s.Split(new char[] { '=' });
                    // Pieces without '=' and unknown keys are skipped, and a missing key keeps the
                    // default set above.
                    if (t.Length >= 2)
                    {
                        if (t[0].CompareTo("Visilibity") == 0)
                        {
                            vis = System.Convert.ToBoolean(t[1]);
                        }
                        else if (t[0].CompareTo("DisplayName") == 0)
                        {
                            name = s.Substring(t[0].Length + 1);
                        }
                        else if (t[0].CompareTo("DisplayOrder") == 0)
                        {
                            order = System.Convert.ToInt32(t[1]);
                        }
                        else if (t[0].CompareTo("DisplayWidth") == 0)
                        {
                            width = System.Convert.ToDouble(t[1]);
                        }
                    }
                }

                // Properties are assigned only after every field has converted, so a conversion
                // error leaves the object unchanged and returns false.
                Visilibity = vis;
                DisplayName = name;
                DisplayOrder = order;
                DisplayWidth = width;
            }
            catch (System.Exception ec)
            {
                Utils.LogWrite(LogEventType.Error, "SettingsDataGridColumn.FromString: " + ec.Message);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Keys are the direct child elements of BWFXML/BEXT. loadFromMemory must run first, since
    /// every other member uses xmlDoc.
    /// </summary>
    public class iXML {
		private System.Xml.XmlDocument xmlDoc;
		public void loadFromMemory(byte[] btSource) {
			xmlDoc = new System.Xml.XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while parsing.
			xmlDoc.XmlResolver = null;
			try {
				System.Text.StringBuilder sb = new System.Text.StringBuilder();				
				// The bytes are decoded as UTF-8, or by the byte-order mark when one is present.
				sb.Append(new System.IO.StreamReader(new System.IO.MemoryStream(btSource), System.Text.Encoding.UTF8, true).ReadToEnd());
				string sXML = sb.ToString();
                	sXML = sXML.Replace(@"utf-16", "utf-8");
				xmlDoc.LoadXml(sXML);				
			} catch (System.Exception ex) {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
			}		
		}		
		private string sRootNode = @"BWFXML/BEXT";		
         	public bool KeyExists(string strKey) {
                // The path is relative to the document node, so BWFXML must be the root element.
                // Names are matched exactly and case-sensitively.
                System.Xml.XmlNode xnRoot = xmlDoc.SelectSingleNode(sRootNode);
                if (xnRoot == null) return false;
                foreach (System.Xml.XmlNode xn in xnRoot)
                        if (xn.Name==strKey)
					return true;											
                return false;			
	      }		
		public void AddKey(string strKey, string strValue) {
            	if (KeyExists(strKey)) {
                	UpdateKey(strKey, strValue);
                	return;
            	}
				System.Xml.XmlNode xnRoot = xmlDoc.SelectSingleNode(sRootNode) ?? xmlDoc.DocumentElement;
				// A load that failed leaves a document without a root, so there is nothing to add to.
				if (xnRoot == null) return;
				System.Xml.XmlElement xeNode = xmlDoc.CreateElement(strKey);
				xeNode.InnerText = strValue;
				xnRoot.AppendChild(xeNode);
	      }			
        	public void DeleteKey(string strKey) {
                	if (!KeyExists(strKey)) return;
                	// Getting the root node
				System.Xml.XmlNode xnRoot = xmlDoc.SelectSingleNode(sRootNode);
				//Iterating through Child nodes of root node
				foreach (System.Xml.XmlNode xn in xnRoot)
            				if (xn.Name==strKey) {
						// The loop stops after removing a child because the child list is being
						// enumerated; only the first match is removed.
						xnRoot.RemoveChild(xn);
						break;
					}                			
    	}		
       	public void UpdateKey(string strKey, string newValue) {
                if (!KeyExists(strKey)) {
                    AddKey(strKey, newValue); //we dont have this key. Add it
                    return;
                }
                // Getting the root node
                System.Xml.XmlNode xnRoot = xmlDoc.SelectSingleNode(sRootNode);
                //Iterating through Child nodes of root node]
                //if node is not null and equals the param strKey
                foreach (System.Xml.XmlNode xn in xnRoot)
                    if (xn.Name==strKey) {
                    // Only the first element with this name is changed.
                    xn.InnerText = newValue; //assigning the new value
                    break;
                }    
        }		
		      public string saveToString() {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.IO.StringWriter sw = new System.IO.StringWriter(sb);
                // A StringWriter reports UTF-16, so the saved XML declaration names utf-16.
                xmlDoc.Save(sw);
                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }		
			return string.Empty;
		}				
		public string GetValue(string strKey) {
                System.Xml.XmlNode xNode = xmlDoc.SelectSingleNode(sRootNode);
                if (xNode == null) return string.Empty;
                // A missing root, a missing key and an empty value all return an empty string.
                foreach(System.Xml.XmlNode xNode1 in xNode)
					if (xNode1.Name==strKey)
						return xNode1.InnerText;
				return string.Empty;			
		}		
	}
}
