// Stand-in for the AHD.ID3 library (ID3v1/ID3v2 tags): tags in memory, loaded from and saved to
// MP3 files or tag bytes; parsing and rendering are handed on to TagLibSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AHD.ID3.Frames;
using AHD.ID3.Types;

namespace AHD.ID3
{
    public enum Result
    {
        Success = 0,
        OK = Success,
        Failed = 1
    }

    public class ID3Version
    {
        public ID3Version(byte major, byte minor)
        {
            Major = major;
            Minor = minor;
        }
        public byte Major { get; set; }
        public byte Minor { get; set; }
    }

    /// <summary>An ID3v1 tag.</summary>
    public class ID3v1
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public string Year { get; set; } = "";
        public string Genre { get; set; } = "";
        public string Comment { get; set; } = "";
        public byte Track { get; set; }

        internal static ID3v1 From(TagLib.Id3v1.Tag t)
        {
            return new ID3v1
            {
                Title = t.Title ?? "",
                Artist = t.FirstPerformer ?? "",
                Album = t.Album ?? "",
                Year = t.Year > 0 ? t.Year.ToString() : "",
                Genre = t.FirstGenre ?? "",
                Comment = t.Comment ?? "",
                Track = (byte)t.Track
            };
        }

        internal void CopyTo(TagLib.Id3v1.Tag t)
        {
            t.Title = Title;
            t.Performers = string.IsNullOrEmpty(Artist) ? new string[0] : new[] { Artist };
            t.Album = Album;
            t.Year = uint.TryParse(Year, out uint y) ? y : 0;
            t.Genres = string.IsNullOrEmpty(Genre) ? new string[0] : new[] { Genre };
            t.Comment = Comment;
            t.Track = Track;
        }
    }

    /// <summary>An ID3v2 tag: its version and frames.</summary>
    public class ID3v2
    {
        public ID3v2()
        {
            Frames = new List<ID3TagFrame>();
            TagVersion = new ID3Version(3, 0);
        }

        public List<ID3TagFrame> Frames { get; private set; }
        public ID3Version TagVersion { get; set; }

        public void AddFrameToFrames(ID3TagFrame frame)
        {
            Frames.Add(frame);
        }

        /// <summary>Reads a tag (header included) from the bytes of the stream.</summary>
        public Result LoadFromMemoryStream(string fileName, Stream stream)
        {
            try
            {
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                return LoadFromTag(new TagLib.Id3v2.Tag(new TagLib.ByteVector(ms.ToArray())));
            }
            catch (Exception)
            {
                return Result.Failed;
            }
        }

        public Result LoadFromMemoryStream(string fileName, byte[] data)
        {
            return LoadFromMemoryStream(fileName, new MemoryStream(data));
        }

        internal Result LoadFromTag(TagLib.Id3v2.Tag tag)
        {
            Frames.Clear();
            TagVersion = new ID3Version(tag.Version, 0);
            foreach (TagLib.Id3v2.Frame f in tag.GetFrames())
            {
                string id = f.FrameId.ToString();
                switch (f)
                {
                    case TagLib.Id3v2.TextInformationFrame t when id != "TXXX":
                        Frames.Add(new TextFrame(id, FramesManager.NameOf(id)) { Text = string.Join("/", t.Text) });
                        break;
                    case TagLib.Id3v2.CommentsFrame c:
                        Frames.Add(new CommentsFrame(id, FramesManager.NameOf(id)) { Text = c.Text ?? "", Description = c.Description ?? "", Language = c.Language ?? "eng" });
                        break;
                    case TagLib.Id3v2.AttachmentFrame p:
                        Frames.Add(new AttachedPictureFrame(id, FramesManager.NameOf(id), p.Description)
                        {
                            MIME = p.MimeType,
                            PictureType = ID3FrameConsts.PictureTypes[Math.Min((int)p.Type, ID3FrameConsts.PictureTypes.Length - 1)],
                            PictureData = p.Data.Data
                        });
                        break;
                    case TagLib.Id3v2.UniqueFileIdentifierFrame u:
                        Frames.Add(new TextFrame(id, FramesManager.NameOf(id)) { Text = u.Identifier == null ? "" : System.Text.Encoding.ASCII.GetString(u.Identifier.Data) });
                        break;
                    default:
                        Frames.Add(new RawFrame(f));
                        break;
                }
            }
            return Result.Success;
        }

        /// <summary>Puts this tag's frames into a TagLib tag of the given version.</summary>
        internal void CopyTo(TagLib.Id3v2.Tag tag, byte version)
        {
            foreach (var f in tag.GetFrames().ToList())
                tag.RemoveFrame(f);
            tag.Version = version;
            foreach (var f in Frames)
            {
                switch (f)
                {
                    case TextFrame t when t.ID == "UFID":
                        tag.AddFrame(new TagLib.Id3v2.UniqueFileIdentifierFrame("", new TagLib.ByteVector(System.Text.Encoding.ASCII.GetBytes(t.Text ?? ""))));
                        break;
                    case TextFrame t:
                        var tf = new TagLib.Id3v2.TextInformationFrame(TagLib.ByteVector.FromString(t.ID, TagLib.StringType.Latin1));
                        tf.Text = new[] { t.Text ?? "" };
                        tag.AddFrame(tf);
                        break;
                    case CommentsFrame c:
                        var cf = new TagLib.Id3v2.CommentsFrame(c.Description ?? "", c.Language ?? "eng");
                        cf.Text = c.Text ?? "";
                        tag.AddFrame(cf);
                        break;
                    case AttachedPictureFrame p:
                        int type = Array.IndexOf(ID3FrameConsts.PictureTypes, p.PictureType);
                        var pic = new TagLib.Picture(new TagLib.ByteVector(p.PictureData ?? new byte[0]))
                        {
                            MimeType = p.MIME,
                            Description = p.Description ?? "",
                            Type = (TagLib.PictureType)Math.Max(type, 0)
                        };
                        tag.AddFrame(new TagLib.Id3v2.AttachedPictureFrame(pic));
                        break;
                    case RawFrame r:
                        tag.AddFrame(r.Frame.Clone());
                        break;
                }
            }
        }

        private byte[] Render(byte version)
        {
            var tag = new TagLib.Id3v2.Tag();
            CopyTo(tag, version);
            return tag.Render().Data;
        }

        public byte[] GetVersion2Buffer() => Render(2);
        public byte[] GetVersion3Buffer() => Render(3);
        public byte[] GetVersion4Buffer() => Render(4);

        /// <summary>Writes this tag into an MP3 file, replacing its ID3v2 tag.</summary>
        public Result Save(string fileName)
        {
            return Save(fileName, null);
        }

        /// <summary>Writes this tag, and the ID3v1 tag when given, into an MP3 file.</summary>
        public Result Save(string fileName, ID3v1 id3v1)
        {
            try
            {
                using (var file = TagLib.File.Create(fileName))
                {
                    var tag = (TagLib.Id3v2.Tag)file.GetTag(TagLib.TagTypes.Id3v2, true);
                    CopyTo(tag, TagVersion.Major >= 2 && TagVersion.Major <= 4 ? TagVersion.Major : (byte)3);
                    if (id3v1 != null)
                        id3v1.CopyTo((TagLib.Id3v1.Tag)file.GetTag(TagLib.TagTypes.Id3v1, true));
                    file.Save();
                }
                return Result.Success;
            }
            catch (Exception)
            {
                return Result.Failed;
            }
        }
    }

    /// <summary>Reads the ID3v1 and ID3v2 tags of an MP3 file.</summary>
    public class ID3TagWrapper
    {
        public ID3TagWrapper(string fileName, bool readAll)
        {
            using (var file = TagLib.File.Create(fileName, "audio/mpeg", TagLib.ReadStyle.None))
            {
                if (file.GetTag(TagLib.TagTypes.Id3v1, false) is TagLib.Id3v1.Tag t1)
                    ID3v1 = ID3v1.From(t1);
                if (file.GetTag(TagLib.TagTypes.Id3v2, false) is TagLib.Id3v2.Tag t2)
                {
                    ID3v2 = new ID3v2();
                    ID3v2.LoadFromTag(t2);
                }
            }
        }

        public bool HasID3V1 => ID3v1 != null;
        public bool HasID3V2 => ID3v2 != null;
        public ID3v1 ID3v1 { get; private set; }
        public ID3v2 ID3v2 { get; private set; }
    }

    /// <summary>The common text fields of an ID3v2 tag, read and written by name.</summary>
    public class ID3v2QuickWrapper
    {
        private readonly ID3v2 tag;

        public ID3v2QuickWrapper(ID3v2 tag)
        {
            this.tag = tag;
        }

        private string GetText(string id)
        {
            if (tag == null) return "";
            var f = tag.Frames.FirstOrDefault(x => x.ID == id);
            if (f is TextFrame t) return t.Text ?? "";
            if (f is CommentsFrame c) return c.Text ?? "";
            return "";
        }

        private void SetText(string id, string value)
        {
            if (tag == null) return;
            var f = tag.Frames.FirstOrDefault(x => x.ID == id);
            if (f is TextFrame t) { t.Text = value; return; }
            if (f is CommentsFrame c) { c.Text = value; return; }
            if (id == "COMM")
                tag.Frames.Add(new CommentsFrame(id, FramesManager.NameOf(id)) { Text = value });
            else
                tag.Frames.Add(new TextFrame(id, FramesManager.NameOf(id)) { Text = value });
        }

        public string Title { get => GetText("TIT2"); set => SetText("TIT2", value); }
        public string Artist { get => GetText("TPE1"); set => SetText("TPE1", value); }
        public string Album { get => GetText("TALB"); set => SetText("TALB", value); }
        public string Genre { get => GetText("TCON"); set => SetText("TCON", value); }
        public string Track { get => GetText("TRCK"); set => SetText("TRCK", value); }
        public string Year
        {
            get => tag != null && tag.TagVersion.Major >= 4 ? GetText("TDRC") : GetText("TYER");
            set => SetText(tag != null && tag.TagVersion.Major >= 4 ? "TDRC" : "TYER", value);
        }
        public string Comment { get => GetText("COMM"); set => SetText("COMM", value); }
        public string Publisher { get => GetText("TPUB"); set => SetText("TPUB", value); }
        public string Composer { get => GetText("TCOM"); set => SetText("TCOM", value); }
        public string SubTitle { get => GetText("TIT3"); set => SetText("TIT3", value); }
        public string BPM { get => GetText("TBPM"); set => SetText("TBPM", value); }
        public string Mood { get => GetText("TMOO"); set => SetText("TMOO", value); }
        public string Ufid { get => GetText("UFID"); set => SetText("UFID", value); }
    }
}
