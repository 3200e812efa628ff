/*
 * Tests build small WAV files in a per-test temp folder with MakeWave and check Utils members on
 * them. WaveHeaderReplaceExtra carries a WAVE_FORMAT_EXTENSIBLE fmt extension from a 5.1 source to
 * a plain 16-bit export, and the ID3 cover-image calls set, copy, read and remove a picture. After
 * each change, DataOf reads the sample data back through WaveStreamReader to show that the audio
 * bytes stay equal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using elvezo;
using elvezo.Chunks;
using Utils = elvezo.Helper.Utils;

namespace AppAudio.Tests
{
    /// <summary>
    /// The app's Utils members on audio files: the fmt extension carried over to an exported
    /// multichannel file, and the cover image in a file's ID3 tag.
    /// </summary>
    public class UtilsAudioTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "AppAudio.Tests." + Guid.NewGuid().ToString("N"));

        public UtilsAudioTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>A 48 kHz WAV file; extra: the fmt extension (null: plain 16-byte fmt).</summary>
        private string MakeWave(string name, short formatTag, short channels, short bits, byte[] extra, byte[] pcm)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // This is a placeholder RIFF size, patched at the end once the file length is known.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // An extension adds the 2-byte size field plus its own bytes, so a 22-byte extension
            // gives a 40-byte fmt chunk.
            w.Write(extra == null ? 16 : 18 + extra.Length);
            // Byte rate and block align follow from the shape: for 6 channels at 24 bits that is
            // 864000 bytes per second and 18 bytes per frame.
            w.Write(formatTag); w.Write(channels); w.Write(48000); w.Write(48000 * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (extra != null)
            {
                w.Write((short)extra.Length);
                w.Write(extra);
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
            w.Seek(4, SeekOrigin.Begin);
            // The RIFF size counts everything after the 8-byte RIFF header.
            w.Write((int)w.BaseStream.Length - 8);
            return path;
        }

        private static byte[] DataOf(string path)
        {
            using var r = new WaveStreamReader(path);
            var buf = new byte[r.Length];
            int n = 0, k;
            while ((k = r.Read(buf, n, buf.Length - n)) > 0) n += k;
            return buf;
        }

        [Fact]
        public void ExportedMultichannelFileGetsTheSourceChannelMask()
        {
            // 5.1 source, 24-bit WAVE_FORMAT_EXTENSIBLE with mask 0x3F; the export is plain 16-bit PCM.
            var extensible = new byte[22];
            // Valid bits sit at offset 0, the channel mask at 2 and the 16-byte subformat from 6,
            // of which only the first field is set to 1.
            BitConverter.GetBytes((short)24).CopyTo(extensible, 0);
            BitConverter.GetBytes(0x3F).CopyTo(extensible, 2);
            BitConverter.GetBytes((short)1).CopyTo(extensible, 6);
            // 0xFFFE does not fit a short, so unchecked keeps its bit pattern; the 180 data bytes
            // are 10 frames of 18 bytes.
            string source = MakeWave("source.wav", unchecked((short)0xFFFE), 6, 24, extensible, new byte[18 * 10]);
            byte[] pcm = Enumerable.Range(0, 1200).Select(i => (byte)i).ToArray();
            string export = MakeWave("export.wav", 1, 6, 16, null, pcm);

            Assert.True(Utils.WaveHeaderReplaceExtra(source, export));

            using (var r = new WaveStreamReader(export))
            {
                Assert.Equal(unchecked((short)0xFFFE), r.FormatTag);
                Assert.Equal(6, r.Channels);
                Assert.Equal(16, r.BitsPerSample);
                Assert.Equal(0x3F, BitConverter.ToInt32(r.Extrabytes, 2));
                // The valid bits are the export's own, not the source's 24.
                Assert.Equal(16, BitConverter.ToInt16(r.Extrabytes, 0));
            }
            Assert.Equal(pcm, DataOf(export));
            // The fmt chunk grew, so the RIFF size must match the new file length less 8.
            Assert.Equal(new FileInfo(export).Length - 8, BitConverter.ToInt32(File.ReadAllBytes(export), 4));

            // A stereo export of the same source keeps its header.
            string stereo = MakeWave("stereo.wav", 1, 2, 16, null, pcm);
            Assert.False(Utils.WaveHeaderReplaceExtra(source, stereo));
        }

        [Fact]
        public void CoverImageIsCopiedReadAndRemovedWithTheAudioUnchanged()
        {
            // The bytes wrap at 256, so i = 37 gives 259 and stores 3.
            byte[] pcm = Enumerable.Range(0, 800).Select(i => (byte)(i * 7)).ToArray();
            string image = Path.Combine(dir, "cover.png");
            // Only the first four bytes follow the PNG signature and the rest is filler; the
            // read-back MIME type is asserted as image/png.
            File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 });
            string tagged = MakeWave("tagged.wav", 1, 1, 16, null, pcm);
            string copy = MakeWave("copy.wav", 1, 1, 16, null, pcm);

            Assert.True(Utils.ID3SetCoverImage(tagged, image));
            Assert.True(Utils.ID3SetCoverImageFromSource(tagged, copy));

            Assert.Equal(File.ReadAllBytes(image), Utils.ID3GetCoverImage(copy, out string mime));
            Assert.Equal("image/png", mime);
            Assert.True(Utils.ID3RemoveCoverImage(tagged));
            Assert.Null(Utils.ID3GetCoverImage(tagged, out _));
            // A second removal returns false once no image is left.
            Assert.False(Utils.ID3RemoveCoverImage(tagged));
            Assert.Equal(pcm, DataOf(tagged));
            Assert.Equal(pcm, DataOf(copy));
        }
    }
}
