using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AHD.ID3;
using AHD.ID3.Frames;
using elvezo.Chunks;
using elvezo.Chunks.Writers;

namespace AppAudio.Tests
{
    /// <summary>
    /// Metadata chunks of WAV files: read back through WaveStreamReader and the chunk classes,
    /// written through the chunk writers.
    /// </summary>
    public class ChunkTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "AppAudio.Tests." + Guid.NewGuid().ToString("N"));

        public ChunkTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>Two seconds of a 16-bit mono 440 Hz tone.</summary>
        private static byte[] Samples()
        {
            var pcm = new byte[2 * 8000 * 2];
            for (int i = 0; i < pcm.Length / 2; i++)
                BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0))).CopyTo(pcm, 2 * i);
            return pcm;
        }

        /// <summary>A WAV file holding the given chunks between fmt and data.</summary>
        private string MakeWave(string name, byte[] pcm, params Chunk[] chunks)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            foreach (var c in chunks)
            {
                c.Align(2);
                c.Save(w);
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
            w.Seek(4, SeekOrigin.Begin);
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

        private static CueChunk Cues(params int[] positions)
        {
            var cue = new CueChunk();
            for (int i = 0; i < positions.Length; i++)
                cue.CuePoints.Add(new CuePoint { dwIdentifier = i + 1, dwPosition = positions[i], fccChunk = "data", dwSampleOffset = positions[i] });
            cue.Rebuild();
            return cue;
        }

        [Fact]
        public void MetadataChunksReadBackAsWritten()
        {
            var bext = new BextChunk { Description = "Door slam, heavy wood", Originator = "Field recorder" };
            var list = new LISTChunk { Artist = "Jane", Track_Title = "Door", Keywords = "door wood slam" };
            list.Load();
            var ixml = new iXmlChunk(new Chunk(0, "iXML", Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><BWFXML><PROJECT>Doors</PROJECT><SCENE>12</SCENE><TAKE>3</TAKE></BWFXML>")));
            var id3 = new ID3v2();
            new ID3v2QuickWrapper(id3) { Title = "Door slam", Artist = "Jane" };
            var id3Chunk = new Chunk(0, "id3 ", id3.GetVersion3Buffer());
            string path = MakeWave("read.wav", Samples(), bext, list, ixml, Cues(1000, 9000), id3Chunk);

            using var reader = new WaveStreamReader(path);
            Assert.Equal(8000, reader.SamplingFrequency);
            Assert.Equal(16, reader.BitsPerSample);
            Assert.Equal(32000, reader.Length);
            Chunk Find(string sig) => reader.chunkList.Single(c => c.signature == sig);

            var bextRead = new BextChunk(Find("bext"));
            Assert.Equal("Door slam, heavy wood", bextRead.Description);
            Assert.Equal("Field recorder", bextRead.Originator);

            var listRead = new LISTChunk(Find("LIST"));
            Assert.Equal("Jane", listRead.Artist);
            Assert.Equal("Door", listRead.Track_Title);
            Assert.Equal("door wood slam", listRead.Keywords);

            var ixmlRead = new iXmlChunk(Find("iXML"));
            Assert.Contains("<SCENE>12</SCENE>", ixmlRead.Xml);

            var cueRead = new CueChunk(Find("cue "));
            Assert.Equal(new[] { 1000, 9000 }, cueRead.CuePoints.Select(c => c.dwPosition));

            var tag = new ID3v2();
            Assert.Equal(Result.OK, tag.LoadFromMemoryStream(path, new MemoryStream(Find("id3 ").data)));
            Assert.Equal("Door slam", new ID3v2QuickWrapper(tag).Title);
        }

        [Fact]
        public void WrittenCueAndId3ReadBackAndAudioIsUnchanged()
        {
            byte[] pcm = Samples();
            var bext = new BextChunk { Description = "Rain on tin roof" };
            string path = MakeWave("write.wav", pcm, bext);

            using (var cueWriter = new CueTransferWriter())
            {
                Assert.True(cueWriter.Open(path));
                Assert.True(cueWriter.Write(Cues(400, 12000, 30000)));
            }
            var tag = new ID3v2();
            new ID3v2QuickWrapper(tag) { Title = "Rain", Artist = "Field team", Genre = "Ambience" };
            using (var id3Writer = new ID3RiffWriter())
            {
                Assert.True(id3Writer.Open(path));
                Assert.True(id3Writer.Write(tag));
            }

            Assert.Equal(pcm, DataOf(path));
            using (var reader = new WaveStreamReader(path))
            {
                Assert.Equal(new[] { 400, 12000, 30000 },
                    new CueChunk(reader.chunkList.Single(c => c.signature == "cue ")).CuePoints.Select(c => c.dwPosition));
                Assert.Equal("Rain on tin roof", new BextChunk(reader.chunkList.Single(c => c.signature == "bext")).Description);
            }
            using (var id3Reader = new ID3RiffWriter())
            {
                Assert.True(id3Reader.Open(path));
                var read = new ID3v2QuickWrapper(id3Reader.ID3v2);
                Assert.Equal("Rain", read.Title);
                Assert.Equal("Field team", read.Artist);
                Assert.Equal("Ambience", read.Genre);
            }
        }
    }
}
