/*
 * Wraps a generic chunk by copying its signature, length, data and position. It also extracts the
 * text between the first <Description> and the next </Description>, ignoring case.
 */
using System;

namespace ElveZo.Chunks {
	/// <summary>
	/// Represents the &lt;nmix&gt; chunk.
	/// </summary>
	class NmixChunk : Chunk {
		public NmixChunk (Chunk source) {
			signature = source.signature;
			len = source.len;
			data = source.data;
			position = source.position;
		}

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description {
			get {
				var str = InnerText;
				var beginTag = "<Description>";
				var endTag = "</Description>";
				var begin = str.IndexOf(beginTag, StringComparison.InvariantCultureIgnoreCase);
				if (begin >= 0) {
					var end = str.IndexOf(endTag, begin + beginTag.Length, StringComparison.InvariantCultureIgnoreCase);
					if (end >= 0) {
						// For "<description>Hi</DESCRIPTION>", begin is 0 and end is 15, so the
						// substring runs from 13 for 15-0-13=2 characters, giving "Hi". A missing
						// tag gives "".
						return str.Substring(begin + beginTag.Length, end - begin - beginTag.Length);
					}
				}
				return "";
			}
		}
	}
}
