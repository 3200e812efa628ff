/*
 * Wraps an axml chunk whose payload is an XML text of BWav_Indexes entries, each made of
 * BWav_Index, BWav_Start, BWav_Time and BWav_Description elements. The constructors either take
 * over another chunk's bytes, adding a declaration where it is missing, or build a template. Every
 * getter and setter decodes the bytes through the Xml property and parses them again with
 * XmlDocument. Setters write the edited document back through SaveXML2Bytes, so data and len hold
 * the latest UTF-8 text after each successful set.
 */
using System;
using System.Text;
using System.Xml;


namespace ElveZo.Chunks
{
	/// <summary>
	/// AxmlChunk の概要の説明です。
	/// </summary>
	class AxmlChunk : Chunk
	{
		/// <summary>
		/// Takes over the source chunk's byte array by reference. If the trimmed text has five or
		/// more characters and does not start with "&lt;?xml", a utf-8 declaration is added and
		/// anything before "&lt;BWav_Indexes&gt;" is dropped. For example,
		/// "junk&lt;BWav_Indexes&gt;..." becomes the declaration, a line break and
		/// "&lt;BWav_Indexes&gt;...".
		/// </summary>
		public AxmlChunk(Chunk source)
		{
			signature = source.signature;
			len = source.len;
			data = source.data;
			position = source.position;
			string xml = Xml.Trim();
			if (xml.Length > 4)
			{
				string declaration = "<?xml";
				if (String.Compare(xml.Substring(0, declaration.Length), declaration) != 0)
				{
					int pos = xml.IndexOf("<BWav_Indexes>");
					// With no BWav_Indexes element, the whole text is replaced by a one-entry
					// template. Shorter text, or text that already starts with a declaration, is
					// kept unchanged.
					if (pos >= 0)
						xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + "\r\n" + xml.Substring(pos);
					else xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + "\r\n<BWav_Indexes>\r\n<BWav_Index>01</BWav_Index>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>\r\n</BWav_Indexes>\r\n";
					// Going through the setter re-encodes the text as UTF-8 and sets len to the
					// byte count.
					Xml = xml;
				}
			}
		}

		public AxmlChunk()
		{
			signature = "axml";
			position = 0;
			string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + "\r\n<BWav_Indexes>\r\n<BWav_Index>01</BWav_Index>\r\n<BWav_Start>0:00</BWav_Start>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>\r\n</BWav_Indexes>\r\n";
			// The template is ASCII only, so each char becomes one byte and len equals the
			// character count.
			StringBuilder sb = new StringBuilder(xml);
			len = sb.Length;
			data = new byte[len];
			for (int n = 0; n < len; ++n)
			{
				data[n] = Convert.ToByte(sb[n]);
			}
		}

		/// <summary>
		/// Only the first entry is zero-padded, so indexes 3 gives the numbers 01, 2 and 3. Any
		/// value below 2 gives a single entry.
		/// </summary>
		public AxmlChunk(int indexes)
		{
			signature = "axml";
			position = 0;
			string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + "\r\n<BWav_Indexes>\r\n<BWav_Index>01</BWav_Index>\r\n<BWav_Start>0:00</BWav_Start>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>";
			if (indexes > 1)
			{
				for (int n = 1; n < indexes; ++n)
				{
					xml = xml + "\r\n<BWav_Index>" + (n + 1).ToString() + @"</BWav_Index>" + "\r\n<BWav_Start>0:00</BWav_Start>\r\n<BWav_Time>0:00</BWav_Time>\r\n<BWav_Description>test</BWav_Description>";
				}
			}
			xml = xml + "\r\n</BWav_Indexes>\r\n";
			StringBuilder sb = new StringBuilder(xml);
			len = sb.Length;
			data = new byte[len];
			for (int n = 0; n < len; ++n)
			{
				data[n] = Convert.ToByte(sb[n]);
			}
		}

		public string Xml
		{
			get
			{
				// Reads up to the first zero byte or len, so the two zero bytes stored for an
				// empty value read back as "".
				if (len == 0) return "";
				int n = 0;
				for (; n < len; ++n)
				{
					if (data[n] == 0) break;
				}
				// The bytes are UTF-8, as the setter and SaveXML2Bytes store them.
				// A utf-16 declaration is reported as utf-8 before the text reaches callers and the parsers below.
				return Encoding.UTF8.GetString(data, 0, n).Replace("utf-16", "utf-8");
			}
			set
			{
				// A non-empty value loses standalone="yes" before encoding, and len becomes the
				// UTF-8 byte count rather than the character count.
				len = value.Length;
				if (len > 0)
				{
					string xml = value;
					xml = xml.Replace(" standalone=\"yes\"", "");
					data = Encoding.UTF8.GetBytes(xml);
					len = data.Length;
				}
				else
				{
					len = 2;
					data = new byte[len];
					data[0] = 0;
					data[1] = 0;
				}
			}
		}

		public int Indexes
		{
			get
			{
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, LoadXml fetches no external resources the text refers to.
				// Malformed text still makes LoadXml throw.
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(Xml);
				XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
				// A root element with any other name counts as zero entries.
				if (rootNode == null) return 0;
				XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Index");
				return bwav_indexes.Count;
			}

		}

		/// <summary>
		/// description を返す
		/// </summary>
		/// <returns></returns>
		public string Description(int index)
		{
			//::<BWav_Indexes>
			//  <BWav_Index>01</BWav_Index>
			//  <BWav_Start>0:00</BWav_Start>
			//  <BWav_Time>1:23</BWav_Time>
			//  <BWav_Description>test</BWav_Description>
			//</BWav_Indexes>
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return "";
			// Descriptions are matched by their position among the BWav_Description elements,
			// counting from zero, not by the BWav_Index text. So Description(0) reads the entry
			// numbered 01.
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Description");
			if (index < 0 || index >= bwav_indexes.Count) return "";
			return bwav_indexes[index].InnerText;
		}
		/// <summary>
		/// start を返す
		/// </summary>
		/// <returns></returns>
		public string Start(int index)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return "";
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Start");
			if (index < 0 || index >= bwav_indexes.Count) return "";
			return bwav_indexes[index].InnerText;
		}
		/// <summary>
		/// time を返す
		/// </summary>
		/// <returns></returns>
		public string Time(int index)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return "";
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Time");
			if (index < 0 || index >= bwav_indexes.Count) return "";
			return bwav_indexes[index].InnerText;
		}
		/// <summary>
		/// description をセット
		/// </summary>
		/// <returns></returns>
		public bool SetDescription(int index, string description)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return false;
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Description");
			// An index outside the element list is treated as missing and cannot be set.
			if (index < 0 || index >= bwav_indexes.Count) return false;
			bwav_indexes[index].InnerText = description;
			return SaveXML2Bytes(xmlDoc);
		}
		/// <summary>
		/// time をセット
		/// </summary>
		/// <returns></returns>
		public bool SetTime(int index, string time)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return false;
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Time");
			if (index < 0 || index >= bwav_indexes.Count) return false;
			bwav_indexes[index].InnerText = time;
			return SaveXML2Bytes(xmlDoc);
		}
		/// <summary>
		/// start をセット
		/// </summary>
		/// <returns></returns>
		public bool SetStart(int index, string time)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(Xml);
			XmlNode rootNode = xmlDoc.SelectSingleNode("BWav_Indexes");
			if (rootNode == null) return false;
			XmlNodeList bwav_indexes = rootNode.SelectNodes("BWav_Start");
			if (index < 0 || index >= bwav_indexes.Count) return false;
			bwav_indexes[index].InnerText = time;
			return SaveXML2Bytes(xmlDoc);
		}

		/// <summary>
		/// Encodes the whole document, including its declaration, and replaces data and len. It
		/// returns true on every path, so the setters return false only for a missing root or an
		/// index out of range.
		/// </summary>
		public bool SaveXML2Bytes(XmlDocument xmlDoc)
		{
			// UTF-8, as the Xml getter reads it back.
			this.data = System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			this.len = this.data.Length;
			return true;
		}

	}
}
