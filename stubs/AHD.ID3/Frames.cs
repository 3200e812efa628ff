// Stand-in for the AHD.ID3 library (ID3 tags): frame classes, frame tables and picture types.
using System.Collections.Generic;

namespace AHD.ID3.Types
{
    public static class ID3FrameConsts
    {
        /// <summary>The ID3v2 APIC picture types, by their number (3 is the front cover).</summary>
        public static readonly string[] PictureTypes =
        {
            "Other", "32x32 pixels 'file icon' (PNG only)", "Other file icon", "Cover (front)", "Cover (back)",
            "Leaflet page", "Media (e.g. label side of CD)", "Lead artist/lead performer/soloist", "Artist/performer",
            "Conductor", "Band/Orchestra", "Composer", "Lyricist/text writer", "Recording Location",
            "During recording", "During performance", "Movie/video screen capture", "A bright coloured fish",
            "Illustration", "Band/artist logotype", "Publisher/Studio logotype"
        };
    }
}

namespace AHD.ID3.Frames
{
    /// <summary>One frame of an ID3v2 tag.</summary>
    public class ID3TagFrame
    {
        public ID3TagFrame(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A text information frame (T***) and the UFID identifier.</summary>
    public class TextFrame : ID3TagFrame
    {
        public TextFrame(string id, string name) : base(id, name) { }
        public string Text { get; set; } = "";
    }

    /// <summary>A COMM frame.</summary>
    public class CommentsFrame : ID3TagFrame
    {
        public CommentsFrame(string id, string name) : base(id, name) { }
        public string Text { get; set; } = "";
        public string Description { get; set; } = "";
        public string Language { get; set; } = "eng";
    }

    /// <summary>An APIC frame; PictureType is one of ID3FrameConsts.PictureTypes.</summary>
    public class AttachedPictureFrame : ID3TagFrame
    {
        public AttachedPictureFrame(string id, string name, string description = null, int textEncoding = 0) : base(id, name)
        {
            Description = description ?? "";
        }
        public string MIME { get; set; } = "image/jpeg";
        public string PictureType { get; set; } = Types.ID3FrameConsts.PictureTypes[0];
        public byte[] PictureData { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A frame this stand-in does not edit; kept as read so it is written back unchanged.</summary>
    public class RawFrame : ID3TagFrame
    {
        internal RawFrame(TagLib.Id3v2.Frame frame) : base(frame.FrameId.ToString(), frame.FrameId.ToString())
        {
            Frame = frame;
        }
        internal TagLib.Id3v2.Frame Frame { get; }
    }
}

namespace AHD.ID3
{
    using AHD.ID3.Frames;

    /// <summary>Frame tables: frame id to a blank frame of its kind, with its name.</summary>
    public static class FramesManager
    {
        private static Dictionary<string, ID3TagFrame> framesV3;
        private static Dictionary<string, ID3TagFrame> framesV4;

        public static Dictionary<string, ID3TagFrame> FramesV3 { get { InstallFrames(); return framesV3; } }
        public static Dictionary<string, ID3TagFrame> FramesV4 { get { InstallFrames(); return framesV4; } }

        private static readonly string[,] textFrames =
        {
            { "TALB", "Album/Movie/Show title" }, { "TBPM", "BPM (beats per minute)" }, { "TCOM", "Composer" },
            { "TCON", "Content type" }, { "TCOP", "Copyright message" }, { "TDAT", "Date" }, { "TDLY", "Playlist delay" },
            { "TENC", "Encoded by" }, { "TEXT", "Lyricist/Text writer" }, { "TFLT", "File type" }, { "TIME", "Time" },
            { "TIT1", "Content group description" }, { "TIT2", "Title/songname/content description" },
            { "TIT3", "Subtitle/Description refinement" }, { "TKEY", "Initial key" }, { "TLAN", "Language(s)" },
            { "TLEN", "Length" }, { "TMED", "Media type" }, { "TOAL", "Original album/movie/show title" },
            { "TOFN", "Original filename" }, { "TOLY", "Original lyricist(s)/text writer(s)" },
            { "TOPE", "Original artist(s)/performer(s)" }, { "TORY", "Original release year" }, { "TOWN", "File owner/licensee" },
            { "TPE1", "Lead performer(s)/Soloist(s)" }, { "TPE2", "Band/orchestra/accompaniment" },
            { "TPE3", "Conductor/performer refinement" }, { "TPE4", "Interpreted, remixed, or otherwise modified by" },
            { "TPOS", "Part of a set" }, { "TPUB", "Publisher" }, { "TRCK", "Track number/Position in set" },
            { "TRDA", "Recording dates" }, { "TRSN", "Internet radio station name" }, { "TRSO", "Internet radio station owner" },
            { "TSIZ", "Size" }, { "TSRC", "ISRC (international standard recording code)" },
            { "TSSE", "Software/Hardware and settings used for encoding" }, { "TYER", "Year" }, { "TXXX", "User defined text information frame" },
            { "TDRC", "Recording time" }, { "TDEN", "Encoding time" }, { "TDOR", "Original release time" },
            { "TDRL", "Release time" }, { "TDTG", "Tagging time" }, { "TIPL", "Involved people list" },
            { "TMCL", "Musician credits list" }, { "TMOO", "Mood" }, { "TPRO", "Produced notice" },
            { "TSOA", "Album sort order" }, { "TSOP", "Performer sort order" }, { "TSOT", "Title sort order" },
            { "TSST", "Set subtitle" }, { "UFID", "Unique file identifier" }
        };

        /// <summary>Builds the frame tables (once).</summary>
        public static void InstallFrames()
        {
            if (framesV4 != null)
                return;
            var v3 = new Dictionary<string, ID3TagFrame>();
            var v4 = new Dictionary<string, ID3TagFrame>();
            for (int i = 0; i < textFrames.GetLength(0); i++)
            {
                v3[textFrames[i, 0]] = new TextFrame(textFrames[i, 0], textFrames[i, 1]);
                v4[textFrames[i, 0]] = new TextFrame(textFrames[i, 0], textFrames[i, 1]);
            }
            v3["COMM"] = new CommentsFrame("COMM", "Comments");
            v4["COMM"] = new CommentsFrame("COMM", "Comments");
            v3["APIC"] = new AttachedPictureFrame("APIC", "Attached picture");
            v4["APIC"] = new AttachedPictureFrame("APIC", "Attached picture");
            framesV3 = v3;
            framesV4 = v4;
        }

        internal static string NameOf(string id)
        {
            return FramesV4.TryGetValue(id, out var f) ? f.Name : id;
        }
    }
}
