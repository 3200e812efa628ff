// Stand-in for the FlacLibSharp library (FLAC metadata blocks): a FLAC file's Vorbis comment and
// picture blocks, read and written through TagLibSharp's FLAC support.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FlacLibSharp
{
    /// <summary>One metadata block of a FLAC file.</summary>
    public abstract class MetadataBlock
    {
    }

    /// <summary>A block this stand-in does not edit (STREAMINFO, SEEKTABLE ...); kept as it is.</summary>
    public class OtherBlock : MetadataBlock
    {
    }

    /// <summary>The values of one Vorbis comment field.</summary>
    public class VorbisCommentValues : List<string>
    {
        private readonly VorbisComment owner;
        private readonly string key;

        internal VorbisCommentValues(IEnumerable<string> values) : base(values) { }

        internal VorbisCommentValues(VorbisComment owner, string key)
            : base(owner.GetValues(key))
        {
            this.owner = owner;
            this.key = key;
        }

        /// <summary>The first value; setting it replaces every value of the field.</summary>
        public string Value
        {
            get { return Count > 0 ? this[0] : string.Empty; }
            set
            {
                Clear();
                Add(value);
                owner?.Replace(key, value);
            }
        }

        public override string ToString()
        {
            return string.Join(";", this);
        }
    }

    /// <summary>The Vorbis comment block: field name (upper case) to values, in file order.</summary>
    public class VorbisComment : MetadataBlock, IEnumerable<KeyValuePair<string, VorbisCommentValues>>
    {
        private readonly List<KeyValuePair<string, List<string>>> fields = new List<KeyValuePair<string, List<string>>>();

        public VorbisComment() { }

        internal List<string> GetValues(string key)
        {
            key = key.ToUpperInvariant();
            foreach (var f in fields)
                if (f.Key == key) return f.Value;
            return new List<string>();
        }

        public bool ContainsField(string key)
        {
            key = key.ToUpperInvariant();
            return fields.Any(f => f.Key == key);
        }

        /// <summary>Sets the field to this one value, adding the field when missing.</summary>
        public void Replace(string key, string value)
        {
            key = key.ToUpperInvariant();
            int i = fields.FindIndex(f => f.Key == key);
            var values = new List<string> { value };
            if (i >= 0)
                fields[i] = new KeyValuePair<string, List<string>>(key, values);
            else
                fields.Add(new KeyValuePair<string, List<string>>(key, values));
        }

        /// <summary>Adds a value to the field, keeping any values it had.</summary>
        public void Add(string key, string value)
        {
            key = key.ToUpperInvariant();
            int i = fields.FindIndex(f => f.Key == key);
            if (i >= 0)
                fields[i].Value.Add(value);
            else
                fields.Add(new KeyValuePair<string, List<string>>(key, new List<string> { value }));
        }

        public VorbisCommentValues this[string key]
        {
            get { return new VorbisCommentValues(this, key); }
        }

        public VorbisCommentValues Artist => this["ARTIST"];
        public VorbisCommentValues Album => this["ALBUM"];
        public VorbisCommentValues Title => this["TITLE"];
        public VorbisCommentValues Genre => this["GENRE"];
        public VorbisCommentValues Date => this["DATE"];
        public VorbisCommentValues TrackNumber => this["TRACKNUMBER"];

        public IEnumerator<KeyValuePair<string, VorbisCommentValues>> GetEnumerator()
        {
            foreach (var f in fields.ToList())
                yield return new KeyValuePair<string, VorbisCommentValues>(f.Key, new VorbisCommentValues(f.Value));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static VorbisComment From(TagLib.Ogg.XiphComment xiph)
        {
            var vc = new VorbisComment();
            foreach (string name in xiph)
                foreach (string v in xiph.GetField(name))
                    vc.Add(name, v);
            return vc;
        }

        internal void CopyTo(TagLib.Ogg.XiphComment xiph)
        {
            foreach (string name in xiph.ToList())
                xiph.RemoveField(name);
            foreach (var f in fields)
                xiph.SetField(f.Key, f.Value.ToArray());
        }
    }

    /// <summary>A PICTURE block.</summary>
    public class Picture : MetadataBlock
    {
        public byte[] Data { get; set; }
        public string MIMEType { get; set; }
        public string Description { get; set; }
        public TagLib.PictureType PictureType { get; set; } = TagLib.PictureType.FrontCover;
    }

    /// <summary>A FLAC file opened for reading its metadata; Save writes the edited blocks back.</summary>
    public class FlacFile : IDisposable
    {
        private TagLib.File file;
        private readonly List<MetadataBlock> metadata = new List<MetadataBlock>();

        public FlacFile(string path)
        {
            file = TagLib.File.Create(path, "taglib/flac", TagLib.ReadStyle.Average);
            metadata.Add(new OtherBlock()); // STREAMINFO always comes first
            var xiph = (TagLib.Ogg.XiphComment)file.GetTag(TagLib.TagTypes.Xiph, false);
            if (xiph != null)
                metadata.Add(VorbisComment.From(xiph));
            foreach (var p in file.Tag.Pictures)
            {
                metadata.Add(new Picture
                {
                    Data = p.Data.Data,
                    MIMEType = p.MimeType,
                    Description = p.Description,
                    PictureType = p.Type
                });
            }
        }

        public List<MetadataBlock> Metadata => metadata;

        /// <summary>The file's Vorbis comment block, null when it has none.</summary>
        public VorbisComment VorbisComment => metadata.OfType<VorbisComment>().FirstOrDefault();

        public List<Picture> GetAllPictures() => metadata.OfType<Picture>().ToList();

        /// <summary>Writes the Vorbis comment and picture blocks of Metadata into the file.</summary>
        public void Save()
        {
            var xiph = (TagLib.Ogg.XiphComment)file.GetTag(TagLib.TagTypes.Xiph, true);
            var vc = VorbisComment ?? new VorbisComment();
            vc.CopyTo(xiph);
            file.Tag.Pictures = GetAllPictures()
                .Select(p => (TagLib.IPicture)new TagLib.Picture(new TagLib.ByteVector(p.Data ?? new byte[0]))
                {
                    MimeType = p.MIMEType,
                    Description = p.Description ?? "",
                    Type = p.PictureType
                })
                .ToArray();
            file.Save();
        }

        public void Dispose()
        {
            file?.Dispose();
            file = null;
        }
    }
}
