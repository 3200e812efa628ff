/*
 * Holds an iXML metadata chunk as UTF-8 bytes in data, alongside a parsed iXML object built from
 * those bytes. Either constructor builds or normalizes the XML text, stores its bytes and length,
 * then loads the parser from them. Public properties read values from element paths under BWFXML
 * (the root, BEXT or BWF, FILE_SET, SPEED, TRACK_LIST) or from the ATTR_LIST attribute helpers.
 * Every setter first edits the parsed object, then assigns its saved string to Xml, so data and
 * len follow each change.
 */
using Avalonia.Controls;
using System;
using elvezo.Helper;
using System.Text;

namespace elvezo.Chunks
{
	public class iXmlChunk : Chunk
	{
		/// <summary>
		/// Parsed form of data; both constructors load it, and every setter edits it before
		/// re-serializing into data.
		/// </summary>
		private iXML ixml;

		/// <summary>
		/// Creates a new chunk whose document holds only IXML_VERSION 1.4 inside BWFXML.
		/// </summary>
		public iXmlChunk()
		{
			signature = "iXML";
			string s = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
				"<BWFXML>" +
				"<IXML_VERSION>1.4</IXML_VERSION>" +
				"</BWFXML>";

			var v = new UTF8Encoding();
			data = v.GetBytes(s);

			// Position is set to -1 here, while the other constructor copies the source's
			// position; len is the byte count of the UTF-8 text.
			position = -1;
			len = data.Length;
			ixml = new iXML();
			ixml.loadFromMemory(data);
		}

		/// <summary>
		/// Builds the chunk from a raw source chunk, repairing its text so the parser can load it;
		/// len is recomputed from the repaired bytes rather than copied.
		/// </summary>
		public iXmlChunk(Chunk source)
		{
			signature = source.signature;
			position = source.position;

			string xml = Encoding.UTF8.GetString(source.data);
			// Replaces the misspelling "encording" with "encoding" anywhere in the text,
			// case-insensitively, before any parsing.
			xml = Utils.ReplaceString(xml, "encording", "encoding", StringComparison.InvariantCultureIgnoreCase);
			char[] spearator = { ' ' };

			// The text is split on spaces only to inspect its first word.
			var xmllist = xml.Split(spearator);

			// A declaration is prepended only when there are more than two space-separated words
			// and the first, lower-cased, is not "<?xml"; e.g. "<BWFXML><A>x</A></BWFXML>"
			// contains no space, splits into one word, and gets no declaration.
			if (xmllist.Length > 2 && xmllist[0].ToLower() != "<?xml")
			{
				xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml;
			}

			// Escapes only an ampersand that has a space on both sides, so existing entities like
			// "&amp;" are left alone. A bare "&" with no spaces around it still reaches the parser
			// unescaped.
			xml = xml.Replace(" & ", " &amp; ");
			// A root pair is appended only when neither the opening nor the closing BWFXML tag
			// appears; text with just one of them is left as it is.
			if (!xml.Contains("<BWFXML>") && !xml.Contains("</BWFXML>"))
			{
				xml += Environment.NewLine + "<BWFXML></BWFXML>";
			}

			data = Encoding.UTF8.GetBytes(xml);

			len = data.Length;
			ixml = new iXML();
			ixml.loadFromMemory(data);

		}

		/// <summary>
		/// The getter decodes data and cleans it for display or parsing; the setter stores new text
		/// as UTF-8 bytes and updates len but does not reload the parsed object.
		/// </summary>
		public string Xml
		{
			get
			{
				// A zero len returns an empty string without decoding data.
				if (len == 0)
				{
					return "";
				}

				string t = System.Text.Encoding.UTF8.GetString(data);

				// Every occurrence of "utf-16" in the text is replaced, not only the one in the
				// declaration, so the declared encoding matches the UTF-8 bytes held in data.
				t = Utils.ReplaceString(t, "utf-16", "utf-8", StringComparison.InvariantCultureIgnoreCase);
				// Any NUL characters decoded from data are removed from the returned text.
				return t.Replace("\0" ,"");
			}
			set
			{
				string t = value;
				t = Utils.ReplaceString(t, "utf-16", "utf-8", StringComparison.InvariantCultureIgnoreCase);
				// A standalone="yes" attribute is dropped from the text before it is stored.
				t = Utils.ReplaceString(t, " standalone=\"yes\"", "", StringComparison.InvariantCultureIgnoreCase);
				data = Encoding.UTF8.GetBytes(t);
				len = data.Length;
			}

		}

		/// <summary>
		/// Reads a direct child of BWFXML by element name.
		/// </summary>
		private string Root_Element(string name)
		{
			return ixml.GetValue(name, "BWFXML");
		}

		/// <summary>
		/// The setters of this shape return the parser's SetValue result, which the public
		/// properties discard.
		/// </summary>
		private string Root_Element_Set(string name, string value)
		{
			string rt = ixml.SetValue(name, "BWFXML", value);
			Xml = ixml.saveToString();
			return rt;
		}

		private string Steinberg_Element(string name)
		{
			return ixml.GetSteinbergValue(name);
		}

		/// <summary>
		/// AddSubkey for STEINBERG/ATTR_LIST runs before every attribute write, and the saved text
		/// then replaces data through Xml.
		/// </summary>
		private string Steinberg_Element_Set(string name, string value)
		{
			ixml.AddSubkey("STEINBERG", "ATTR_LIST", "");
			string rt = ixml.SetSteinbergValue(name, value);
			Xml = ixml.saveToString();
			return rt;
		}

		/// <summary>
		/// Looks under BWFXML/BEXT first and falls back to BWFXML/BWF when that value is null or
		/// empty; e.g. a document with only BWF/BWF_ORIGINATOR still yields that value.
		/// </summary>
		private string BWF_Element(string name)
		{
			string value = ixml.GetValue(name, "BWFXML/BEXT");
			if (string.IsNullOrEmpty(value))
			{
				value = ixml.GetValue(name, "BWFXML/BWF");
			}

			return value;
		}

		private string BWF_FileSet_Element(string name)
		{
			return ixml.GetValue(name, "BWFXML/FILE_SET");
		}




		/// <summary>
		/// Writes only under BEXT, so a value first read through the BWF fallback is written to a
		/// BEXT element, which later reads then find first.
		/// </summary>
		private string BWF_Element_Set(string name, string value)
		{
			ixml.AddKey("BEXT", "");
			string rt = ixml.SetValue(name, "BWFXML/BEXT", value);
			Xml = ixml.saveToString();
			return rt;
		}
		private string BWF_FileSet_Element_Set(string name, string value)
		{
			ixml.AddKey("FILE_SET", "");
			string rt = ixml.SetValue(name, "BWFXML/FILE_SET", value);
			Xml = ixml.saveToString();
			return rt;
		}
		/// <summary>
		/// Returns the inner text of the first node from GetTrackList, or an empty string when
		/// there are none; name is not used.
		/// </summary>
		private string BWF_TrackList_Get(string name)
		{
			var o = ixml.GetTrackList();
			if (o.Count < 1)
			{

				return "";
			}

			return o[0].InnerText;
		}

		/// <summary>
		/// Whatever value is given, this only removes the track list. The saved string is
		/// assigned to Xml, so data holds the updated bytes.
		/// </summary>
		private void BWF_TrackList_SetEmpty(string name, string value)
		{
			ixml.RemoveTrackList();
			Xml = ixml.saveToString();
		}
		private string Speed_Element(string name)
		{

			return ixml.GetValue(name, "BWFXML/SPEED");
		}

		/// <summary>
		/// The SPEED key is added before the value is written under BWFXML/SPEED.
		/// </summary>
		private string Speed_Element_Set(string name, string value)
		{
			ixml.AddKey("SPEED", "");
			string rt = ixml.SetValue(name, "BWFXML/SPEED", value);
			Xml = ixml.saveToString();
			return rt;
		}

		/// <summary>
		/// Reads a value under BWFXML/TRACK_LIST/TRACK by element name.
		/// </summary>
		private string Track_List_Element(string name)
		{

			return ixml.GetValue(name, "BWFXML/TRACK_LIST/TRACK");
		}

		private string Track_List_Element_Set(string name, string value)
		{
			ixml.AddKey(" TRACK_LIST", "");
			string rt = ixml.SetValue(name, "BWFXML/TRACK_LIST/TRACK", value);

			Xml = ixml.saveToString();
			return rt;
		}
		/// <summary>
		/// The name argument is ignored; this always asks GetTrackNameValue for NAME.
		/// </summary>
		private string Track_Name_Element(string name)
		{

			return ixml.GetTrackNameValue("NAME");
		}
		/// <summary>
		/// Copies the given chunk's fields into the BEXT section; each property assignment
		/// re-serializes into data, so the text is saved once per field. Always returns true.
		/// </summary>
		public bool BWF_Add(BextChunk bext)
		{
			ixml.AddKey("BEXT", "");
			// Coding history is trimmed before storing; the other text fields are copied as they
			// are.
			string c = bext.CodingHistory.Trim();
			BWF_Description = bext.Description;
			BWF_Coding_History = c;
			BWF_Orig_Date = bext.OriginationDate;
			BWF_Orig_Time = bext.OriginationTime;
			BWF_Originator_Ref = bext.OriginatorReference;
			BWF_Originator = bext.Originator;

			// Time reference halves are copied only when greater than zero, so a zero leaves any
			// existing value untouched; e.g. High 0 and Low 48000 writes only
			// BWF_TIME_REFERENCE_LOW = "48000".
			if (bext.TimeReferenceHigh > 0)
			{
				BWF_TimeReferenceHigh = bext.TimeReferenceHigh.ToString();
			}
			if (bext.TimeReferenceLow > 0)
			{
				BWF_TimeReferenceLow = bext.TimeReferenceLow.ToString();
			}

			return true;
		}
		public string BWF_Description
		{
			get
			{

				return BWF_Element("BWF_DESCRIPTION");
			}
			set
			{
				BWF_Element_Set("BWF_DESCRIPTION", value);
			}
		}
		public string BWF_Coding_History
		{
			get
			{
				return BWF_Element("BWF_CODING_HISTORY");
			}
			set
			{
				BWF_Element_Set("BWF_CODING_HISTORY", value);
			}
		}
		public string BWF_Orig_Date
		{
			get
			{
				return BWF_Element("BWF_ORIGINATION_DATE");
			}
			set
			{
				BWF_Element_Set("BWF_ORIGINATION_DATE", value);
			}
		}
		public string BWF_Orig_Time
		{
			get
			{
				return BWF_Element("BWF_ORIGINATION_TIME");
			}
			set
			{
				BWF_Element_Set("BWF_ORIGINATION_TIME", value);
			}
		}
		public string BWF_Originator_Ref
		{
			get
			{
				return BWF_Element("BWF_ORIGINATOR_REFERENCE");
			}
			set
			{
				BWF_Element_Set("BWF_ORIGINATOR_REFERENCE", value);
			}
		}
		public string BWF_Originator
		{
			get
			{
				return BWF_Element("BWF_ORIGINATOR");
			}
			set
			{
				BWF_Element_Set("BWF_ORIGINATOR", value);
			}
		}
		public string BWF_TimeReferenceLow
		{
			get
			{
				return BWF_Element("BWF_TIME_REFERENCE_LOW");
			}
			set
			{
				BWF_Element_Set("BWF_TIME_REFERENCE_LOW", value);
			}
		}
		public string BWF_TimeReferenceHigh
		{
			get
			{
				return BWF_Element("BWF_TIME_REFERENCE_HIGH");
			}
			set
			{
				BWF_Element_Set("BWF_TIME_REFERENCE_HIGH", value);
			}
		}
		/// <summary>
		/// The getter returns the first track list's inner text; the setter ignores its value and
		/// removes the track list.
		/// </summary>
		public string BWF_TrackList
		{
			get
			{
				return BWF_TrackList_Get("BWF_TrackList");
			}
			set
			{
				BWF_TrackList_SetEmpty("BWF_TrackList", value);
			}
		}
/// <summary>
/// Each property from here to MusicalStyle reads or writes one named attribute through the
/// ATTR_LIST helpers, saving into data on every set.
/// </summary>
public string MediaComment
{
	get
	{
		return Steinberg_Element("MediaComment");
	}
	set
	{
		Steinberg_Element_Set("MediaComment", value);
	}
}

public string MediaCompany
{
	get
	{
		return Steinberg_Element("MediaCompany");
	}
	set
	{
		Steinberg_Element_Set("MediaCompany", value);
	}
}

public string MediaLibrary
{
	get
	{
		return Steinberg_Element("MediaLibrary");
	}
	set
	{
		Steinberg_Element_Set("MediaLibrary", value);
	}
}

public string SmfSongName
{
	get
	{
		return Steinberg_Element("SmfSongName");
	}
	set
	{
		Steinberg_Element_Set("SmfSongName", value);
	}
}

public string MediaLibraryName
{
	get
	{
		return Steinberg_Element("MediaLibraryName");
	}
	set
	{
		Steinberg_Element_Set("MediaLibraryName", value);
	}
}

public string MediaRecordingLocation
{
	get
	{
		return Steinberg_Element("MediaRecordingLocation");
	}
	set
	{
		Steinberg_Element_Set("MediaRecordingLocation", value);
	}
}

public string MediaTrackTitle
{
	get
	{
		return Steinberg_Element("MediaTrackTitle");
	}
	set
	{
		Steinberg_Element_Set("MediaTrackTitle", value);
	}
}

public string MediaArtist
{
	get
	{
		return Steinberg_Element("MediaArtist");
	}
	set
	{
		Steinberg_Element_Set("MediaArtist", value);
	}
}

public string AudioSoundEditor
{
	get
	{
		return Steinberg_Element("AudioSoundEditor");
	}
	set
	{
		Steinberg_Element_Set("AudioSoundEditor", value);
	}
}

public string MediaGenre
{
	get
	{
		return Steinberg_Element("MediaGenre");
	}
	set
	{
		Steinberg_Element_Set("MediaGenre", value);
	}
}

public string AudioEpisode
{
	get
	{
		return Steinberg_Element("AudioEpisode");
	}
	set
	{
		Steinberg_Element_Set("AudioEpisode", value);
	}
}

public string MediaTrackNumber
{
	get
	{
		return Steinberg_Element("MediaTrackNumber");
	}
	set
	{
		Steinberg_Element_Set("MediaTrackNumber", value);
	}
}

public string MediaRating
{
	get
	{
		return Steinberg_Element("MediaRating");
	}
	set
	{
		Steinberg_Element_Set("MediaRating", value);
	}
}

public string AudioSyncpoint
{
	get
	{
		return Steinberg_Element("AudioSyncpoint");
	}
	set
	{
		Steinberg_Element_Set("AudioSyncpoint", value);
	}
}

public string SmfCopyRight
{
	get
	{
		return Steinberg_Element("SmfCopyRight");
	}
	set
	{
		Steinberg_Element_Set("SmfCopyRight", value);
	}
}

public string AudioSoundMixer
{
	get
	{
		return Steinberg_Element("AudioSoundMixer");
	}
	set
	{
		Steinberg_Element_Set("AudioSoundMixer", value);
	}
}

public string MusicalInstrument
{
	get
	{
		return Steinberg_Element("MusicalInstrument");
	}
	set
	{
		Steinberg_Element_Set("MusicalInstrument", value);
	}
}

public string MediaLibraryManufacturerName
{
	get
	{
		return Steinberg_Element("MediaLibraryManufacturerName");
	}
	set
	{
		Steinberg_Element_Set("MediaLibraryManufacturerName", value);
	}
}

public string MediaRecordingMethod
{
	get
	{
		return Steinberg_Element("MediaRecordingMethod");
	}
	set
	{
		Steinberg_Element_Set("MediaRecordingMethod", value);
	}
}

public string MusicalCharacter
{
	get
	{
		return Steinberg_Element("MusicalCharacter");
	}
	set
	{
		Steinberg_Element_Set("MusicalCharacter", value);
	}
}

public string MusicalTempo
{
	get
	{
		return Steinberg_Element("MusicalTempo");
	}
	set
	{
		Steinberg_Element_Set("MusicalTempo", value);
	}
}

public string MediaTemplateCategory
{
	get
	{
		return Steinberg_Element("MediaTemplateCategory");
	}
	set
	{
		Steinberg_Element_Set("MediaTemplateCategory", value);
	}
}

public string MusicalStyle
{
	get
	{
		return Steinberg_Element("MusicalStyle");
	}
	set
	{
		Steinberg_Element_Set("MusicalStyle", value);
	}
}


		/// <summary>
		/// SCENE through NOTE read and write direct children of BWFXML.
		/// </summary>
		public string SCENE
		{
			get
			{
				return Root_Element("SCENE");
			}
			set
			{
				Root_Element_Set("SCENE", value);
			}
		}
		public string TAKE
		{
			get
			{
				return Root_Element("TAKE");
			}
			set
			{
				Root_Element_Set("TAKE", value);
			}
		}
		public string TAPE
		{
			get
			{
				return Root_Element("TAPE");
			}
			set
			{
				Root_Element_Set("TAPE", value);
			}
		}
		public string PROJECT
		{
			get
			{
				return Root_Element("PROJECT");
			}
			set
			{
				Root_Element_Set("PROJECT", value);
			}
		}
		public string NOTE
		{
			get
			{
				return Root_Element("NOTE");
			}
			set
			{
				Root_Element_Set("NOTE", value);
			}
		}
		/// <summary>
		/// BWF_UMID uses the same BEXT-then-BWF lookup as the other BWF_ properties.
		/// </summary>
		public string BWF_Umid
		{
			get
			{
				return BWF_Element("BWF_UMID");
			}
			set
			{
				BWF_Element_Set("BWF_UMID", value);
			}
		}
		/// <summary>
		/// Reads and writes TOTAL_FILES under BWFXML/FILE_SET, adding FILE_SET before a write.
		/// </summary>
		public string BWF_File_Set_Total_Files
		{
			get
			{
				return BWF_FileSet_Element("TOTAL_FILES");
			}
			set
			{
				BWF_FileSet_Element_Set("TOTAL_FILES", value);
			}
		}
		/// <summary>
		/// TIMECODE_RATE and TIMECODE_FLAG are both held under BWFXML/SPEED.
		/// </summary>
		public string TIMECODE_RATE
		{
			get
			{
				return Speed_Element("TIMECODE_RATE");
			}
			set
			{
				Speed_Element_Set("TIMECODE_RATE", value);
			}
		}
		public string TIMECODE_FLAG
		{
			get
			{
				return Speed_Element("TIMECODE_FLAG");
			}
			set
			{
				Speed_Element_Set("TIMECODE_FLAG", value);
			}
		}
		/// <summary>
		/// Reads and writes CHANNEL_INDEX under BWFXML/TRACK_LIST/TRACK.
		/// </summary>
		public string CHANNEL_INDEX
		{
			get
			{
				return Track_List_Element("CHANNEL_INDEX");
			}
			set
			{
				Track_List_Element_Set("CHANNEL_INDEX", value);
			}
		}
		/// <summary>
		/// The getter goes through GetTrackNameValue, while the setter writes NAME under
		/// TRACK_LIST/TRACK, so reading and writing use different parser calls.
		/// </summary>
		public string NAME
		{
			get
			{
				return Track_Name_Element("NAME");
			}
			set
			{
				Track_List_Element_Set("NAME", value);
			}
		}

		/// <summary>
		/// These attribute properties work the same way as the earlier ones, through the ATTR_LIST
		/// helpers.
		/// </summary>
		public string MediaAlbum
		{
			get
			{
				return Steinberg_Element("MediaAlbum");
			}
			set
			{
				Steinberg_Element_Set("MediaAlbum", value);
			}
		}

		public string AudioCDName
		{
			get
			{
				return Steinberg_Element("AudioCDName");
			}
			set
			{
				Steinberg_Element_Set("AudioCDName", value);
			}
		}

		public string AudioActor
		{
			get
			{
				return Steinberg_Element("AudioActor");
			}
			set
			{
				Steinberg_Element_Set("AudioActor", value);
			}
		}

		public string MediaCategoryPost
		{
			get
			{
				return Steinberg_Element("MediaCategoryPost");
			}
			set
			{
				Steinberg_Element_Set("MediaCategoryPost", value);
			}
		}

		public string MusicalCategory
		{
			get
			{
				return Steinberg_Element("MusicalCategory");
			}
			set
			{
				Steinberg_Element_Set("MusicalCategory", value);
			}
		}

	}
}
