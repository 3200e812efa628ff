/*
 * Wraps an existing chunk by copying its fields, and exposes the text between the Description tags
 * of its inner text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using System;

namespace elvezo.Chunks
{
	class NmixChunk:Chunk
	{
		public NmixChunk(Chunk source)
		{
			signature = source.signature; len = source.len; data = source.data; position = source.position;
		}
		public string Description
		{
			get
			{
				string ixml = InnerText;
				string st1 = "<Description>";
				string st2 = "</Description>";
                int r = ixml.IndexOf(st1, StringComparison.InvariantCultureIgnoreCase);
				int r2;
				if (r >= 0)
				{
					// The closing tag is searched only after the opening tag, both
					// case-insensitively; if either tag is missing, the result is an empty string.
					r2 = ixml.IndexOf(st2, r + st1.Length, StringComparison.InvariantCultureIgnoreCase);
					if (r2 >= 0)
					{
						return ixml.Substring(r + st1.Length, (r2 - (r + st1.Length)));
					}
				}
				return "";
			}
		}
	}
}
