/*
 * Each test builds a minimal FLAC file in its own temp folder, writes Vorbis comment fields into
 * it with FLACVorbisCommentWriter and reads them back with ChunkParser.ParseFLACTags. Read sorts
 * the tags by name, so the expected pairs can be listed in a fixed order. A second Write checks
 * that an edit with an empty ARTIST value leaves the stored Artist as it was and that the file
 * still starts with the fLaC marker.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.FileImport;

namespace AppAudio.Tests
{
    /// <summary>
    /// FLAC tags as a metadata edit writes them (FLACVorbisCommentWriter) and as the import reads them
    /// (ChunkParser.ParseFLACTags), both through the FlacLibSharp stand-in.
    /// </summary>
    public class FlacTagTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid in "N" form gives each test instance its own folder, so the files of
        /// different tests never meet.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "AppAudio.Flac." + Guid.NewGuid().ToString("N"));

        public FlacTagTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>A FLAC stream of its STREAMINFO block only: 44.1 kHz, mono, 16 bit, no samples.</summary>
        private string MakeFlac(string name)
        {
            string path = Path.Combine(dir, name);
            var info = new byte[34];
            // Bytes 0–1 and 2–3 hold the big-endian minimum and maximum block size, 0x1000 = 4096.
            info[0] = 0x10; info[2] = 0x10; // min/max block size 4096
            // The sample rate takes the top 20 bits, channels minus one (0, mono) the next 3 and
            // bits per sample minus one (15, 16 bit) the next 5; the low 36 bits, the total sample
            // count, stay zero.
            ulong packed = (44100UL << 44) | (0UL << 41) | (15UL << 36);
            for (int i = 0; i < 8; i++)
                info[10 + i] = (byte)(packed >> (56 - 8 * i));
            // 0x80 marks a last metadata block of type 0, STREAMINFO, and is followed by its
            // 24-bit big-endian length of 34.
            File.WriteAllBytes(path, "fLaC"u8.ToArray().Concat(new byte[] { 0x80, 0, 0, 34 }).Concat(info).ToArray());
            return path;
        }

        private static (string, string)[] Read(string path)
        {
            var errors = new StringCollection();
            using var parser = new ChunkParser();
            Assert.Equal(1, parser.ParseFLACTags(path, new ImportingParameter(), errors));
            Assert.Empty(errors);
            return parser.tags.Select(t => (t.Name, t.Value)).OrderBy(t => t.Name).ToArray();
        }

        private static void Write(string path, params (FlacVorbisCommentParameterType, string)[] fields)
        {
            using var writer = new FLACVorbisCommentWriter();
            Assert.True(writer.Open(path));
            foreach (var (type, value) in fields)
                Assert.True(writer.SetFlacParameter(type, value));
            Assert.True(writer.Write(null, null, false));
        }

        [Fact]
        public void Tags_written_read_back_and_a_later_edit_keeps_the_fields_it_does_not_set()
        {
            string path = MakeFlac("door.flac");

            Write(path, (FlacVorbisCommentParameterType.DESCRIPTION, "Door slam, heavy wood"), (FlacVorbisCommentParameterType.ARTIST, "Jane"));
            Assert.Equal(new[] { ("Artist", "Jane"), ("Description", "Door slam, heavy wood") }, Read(path));

            Write(path, (FlacVorbisCommentParameterType.DESCRIPTION, "Door creak"), (FlacVorbisCommentParameterType.ARTIST, ""));
            Assert.Equal(new[] { ("Artist", "Jane"), ("Description", "Door creak") }, Read(path));
            Assert.Equal("fLaC", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        }
    }
}
