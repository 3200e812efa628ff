/*
 * Builds small WAV and AIFF files byte by byte in a private temporary folder. The app's chunk
 * writers (bext, iXML, cue, ID3, zero tail, dgda) then write into them, and the tests read the
 * results back through ChunkParser, WaveStreamReader and ID3RiffWriter. MakeWave always puts the
 * data chunk last and patches the RIFF size afterwards. MakeAiff writes big-endian COMM, an
 * odd-length NAME with its pad byte, any extra chunks and then SSND. Most tests check that tags
 * round-trip and that the audio bytes (DataOf) and the container sizes are unchanged. Several also
 * check chunk order (AiffChunkIds) or that unrelated chunks such as axml, smpl, LIST or APPL
 * survive a rewrite.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using AHD.ID3;
using AHD.ID3.Frames;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Database.Domain.Entities;
using elvezo.FileImport;
using Utils = elvezo.Helper.Utils;

namespace AppAudio.Tests
{
    /// <summary>
    /// Metadata chunks of WAV files: read back as the import reads them (ChunkParser), written
    /// through the chunk writers.
    /// </summary>
    public class ChunkTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder. The "N"
        /// format gives 32 hex digits without hyphens, which keeps the folder name free of
        /// separators.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "AppAudio.Tests." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder must exist before any helper calls File.Create in it.
        /// </summary>
        public ChunkTests() => Directory.CreateDirectory(dir);

        /// <summary>
        /// The folder is deleted recursively after each test, together with every file the writers
        /// left behind.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>Two seconds of a 16-bit mono 440 Hz tone.</summary>
        private static byte[] Samples()
        {
            // 2 seconds × 8000 samples per second × 2 bytes per sample = 32000 bytes. This matches
            // the 8000 Hz, 16-bit mono fmt chunk that MakeWave writes.
            var pcm = new byte[2 * 8000 * 2];
            // The loop runs over 16000 samples. An amplitude of 8000 stays well inside the short
            // range, and sample i lands at byte 2*i.
            for (int i = 0; i < pcm.Length / 2; i++)
                BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0))).CopyTo(pcm, 2 * i);
            return pcm;
        }

        /// <summary>A WAV file holding the given chunks between fmt and data.</summary>
        private string MakeWave(string name, byte[] pcm, params Chunk[] chunks)
        {
            // Layout of the fmt chunk: the format tag is at byte 20, bytes per second at 28, block
            // align at 32 and bits per sample at 34. Later tests patch exactly these offsets.
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is written as 0 for now and patched at the end, once the file length
            // is known.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt body of 16 bytes: PCM (1), one channel, 8000 Hz, 16000 bytes per second, block
            // align 2, 16 bits.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            foreach (var c in chunks)
            {
                // Each extra chunk goes through Align(2) before Save, so it sits between fmt and
                // data under RIFF's even-offset rule.
                c.Align(2);
                c.Save(w);
            }
            // The data chunk is always written last. The dgda test relies on this, and the extra
            // chunks therefore always lie before the audio.
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
            w.Seek(4, SeekOrigin.Begin);
            // RIFF size = file length − 8, because the "RIFF" tag and the size field itself are
            // not counted. A file with no extra chunks is 12 + 24 + 8 + 32000 = 32044 bytes,
            // giving 32036.
            w.Write((int)w.BaseStream.Length - 8);
            return path;
        }

        private static byte[] DataOf(string path)
        {
            // WaveStreamReader exposes only the data chunk's bytes, and its Length sizes the
            // buffer.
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
            // Rebuild is called once all points are added, before the chunk is handed to a writer
            // or saved.
            cue.Rebuild();
            return cue;
        }

        /// <summary>The import's reading: ChunkParser.ParseWaveTags, the tags by chunk and name.</summary>
        private static Dictionary<string, string> ParseTags(string path, out ImportingParameter parms)
        {
            parms = new ImportingParameter();
            var errors = new StringCollection();
            using var parser = new ChunkParser();
            // A readable WAV must make ParseWaveTags return 1 with an empty error list. The AIFF
            // test shows −1 for a non-RIFF file, and the float test shows 0 for a refused format.
            Assert.Equal(1, parser.ParseWaveTags(path, parms, errors));
            Assert.Empty(errors);
            // A cue chunk repeats names per point: keep the points' positions joined in order.
            return parser.tags.GroupBy(t => t.Chunk + "." + t.Name)
                .ToDictionary(g => g.Key, g => string.Join(",", g.Select(t => t.Value)));
        }

        /// <summary>An AIFF file: COMM, a 9-byte NAME with its pad byte, the given chunks and 800 frames of 16-bit mono SSND.</summary>
        private string MakeAiff(string name, params (string id, byte[] body)[] chunks)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            // AIFF sizes and counts are big-endian, so they are written byte by byte, most
            // significant first.
            void Big(int v) => w.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            // FORM size = form type 4 + COMM 26 + NAME 18 (8 + 9 + pad 1) + each extra chunk (8 +
            // body + pad) + SSND header 16 + 1600 audio bytes. With no extra chunks this is 1664.
            w.Write(Encoding.ASCII.GetBytes("FORM")); Big(4 + 26 + 18 + chunks.Sum(c => 8 + c.body.Length + (c.body.Length & 1)) + 16 + 1600);
            w.Write(Encoding.ASCII.GetBytes("AIFFCOMM")); Big(18);
            // COMM holds one channel, 800 sample frames and 16 bits.
            w.Write(new byte[] { 0, 1 }); Big(800); w.Write(new byte[] { 0, 16 });
            w.Write(new byte[] { 0x40, 0x0B, 0xFA, 0, 0, 0, 0, 0, 0, 0 });
            // The 9-byte name gives NAME an odd length. The pad byte after it is what the AIFF
            // tests use to catch a writer that miscounts chunk offsets.
            w.Write(Encoding.ASCII.GetBytes("NAME")); Big(9); w.Write(Encoding.ASCII.GetBytes("Wind gust")); w.Write((byte)0);
            foreach (var (id, body) in chunks)
            {
                // The pad byte (new byte[1]) is written only when the body length is odd. This
                // keeps every chunk on an even offset.
                w.Write(Encoding.ASCII.GetBytes(id)); Big(body.Length); w.Write(body); w.Write(new byte[body.Length & 1]);
            }
            // SSND's body starts with 8 bytes of offset and block size, all zero here, followed by
            // 800 frames × 2 bytes = 1600 bytes of silence.
            w.Write(Encoding.ASCII.GetBytes("SSND")); Big(8 + 1600); w.Write(new byte[8 + 1600]);
            return path;
        }

        /// <summary>The chunk ids of an AIFF file in order, stepping over the pad byte after an odd body.</summary>
        private static List<string> AiffChunkIds(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            var ids = new List<string>();
            // The first chunk starts at 12, after "FORM", its size and "AIFF". The walk stops when
            // fewer than 8 header bytes remain.
            for (int p = 12; p + 8 <= b.Length; )
            {
                int len = (b[p + 4] << 24) | (b[p + 5] << 16) | (b[p + 6] << 8) | b[p + 7];
                ids.Add(Encoding.ASCII.GetString(b, p, 4));
                // For example, NAME with length 9 advances p by 8 + 9 + 1 = 18.
                p += 8 + len + (len & 1);
            }
            return ids;
        }

        [Fact]
        public void MetadataChunksReadBackAsWritten()
        {
            var bext = new BextChunk { Description = "Door slam, heavy wood", Originator = "Field recorder" };
            var list = new LISTChunk { Artist = "Jane", Track_Title = "Door", Keywords = "door wood slam" };
            // Load is called after the fields are set and before the chunk is saved into the file.
            list.Load();
            var ixml = new iXmlChunk(new Chunk(0, "iXML", Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><BWFXML><PROJECT>Doors</PROJECT><SCENE>12</SCENE><TAKE>3</TAKE></BWFXML>")));
            var id3 = new ID3v2();
            // The wrapper is created only for its side effect of setting the title and artist
            // frames on id3.
            new ID3v2QuickWrapper(id3) { Title = "Door slam", Artist = "Jane" };
            var id3Chunk = new Chunk(0, "id3 ", id3.GetVersion3Buffer());
            // Two cue points at 1000 and 9000, so the CUE tag reads back as "1000,9000".
            string path = MakeWave("read.wav", Samples(), bext, list, ixml, Cues(1000, 9000), id3Chunk);

            var tags = ParseTags(path, out var parms);

            // ParseWaveTags sets one flag per chunk type it found in the file.
            Assert.True(parms.isBext && parms.isList && parms.isIxml && parms.isCUE && parms.isWAVId3);
            Assert.Equal("Door slam, heavy wood", tags["WAV.BEXT.Description"]);
            Assert.Equal("Field recorder", tags["WAV.BEXT.Originator"]);
            Assert.Equal("Jane", tags["WAV.LIST.Artist"]);
            Assert.Equal("Door", tags["WAV.LIST.Track_Title"]);
            Assert.Equal("door wood slam", tags["WAV.LIST.Keywords"]);
            // iXML tags come back under BWF names in mixed case (Project, Scene, Take), not as the
            // upper-case element names in the XML.
            Assert.Equal("Doors", tags["WAV.IXML.BWF.Project"]);
            Assert.Equal("12", tags["WAV.IXML.BWF.Scene"]);
            Assert.Equal("3", tags["WAV.IXML.BWF.Take"]);
            Assert.Equal("1000,9000", tags["WAV.CUE.PlayOrderPosition"]);
            Assert.Equal("Door slam", tags["WAV.ID3v2.Title"]);
        }

        [Fact]
        public void AnAiffNamedWavIsHandedToTheAiffParserAndShortFloatIsRefused()
        {
            // An AIFF file saved as .wav: the wave parse answers -1, and the import then reads it as AIFF.
            string aiff = Path.Combine(dir, "aiff.wav");
            using (var w = new BinaryWriter(File.Create(aiff)))
            {
                void Big(int v) => w.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
                byte[] name = Encoding.ASCII.GetBytes("Wind gust");
                // The same 1664 as MakeAiff's FORM size with no extra chunks: 4 + 26 + (8 + 9 + 1)
                // + 16 + 1600.
                w.Write(Encoding.ASCII.GetBytes("FORM")); Big(4 + 26 + 8 + name.Length + 1 + 16 + 1600);
                w.Write(Encoding.ASCII.GetBytes("AIFFCOMM")); Big(18);
                w.Write(new byte[] { 0, 1 }); Big(800); w.Write(new byte[] { 0, 16 });
                w.Write(new byte[] { 0x40, 0x0B, 0xFA, 0, 0, 0, 0, 0, 0, 0 }); // 8000 Hz, 80-bit extended
                w.Write(Encoding.ASCII.GetBytes("NAME")); Big(name.Length); w.Write(name); w.Write((byte)0);
                w.Write(Encoding.ASCII.GetBytes("SSND")); Big(8 + 1600); w.Write(new byte[8 + 1600]);
            }
            var parms = new ImportingParameter();
            var errors = new StringCollection();
            using (var parser = new ChunkParser())
            {
                // The wave parse returns −1 for a file that is not RIFF. The AIFF parse of the
                // same path then succeeds with 1.
                Assert.Equal(-1, parser.ParseWaveTags(aiff, parms, errors));
                Assert.Equal(1, parser.ParseAifTags(aiff, parms, errors));
                // The NAME value can carry a trailing NUL, so it is trimmed before comparing.
                Assert.Equal("Wind gust", parser.tags.Single(t => t.Chunk == "AIF.NAME").Value.TrimEnd('\0'));
            }

            // IEEE float below 32 bits is refused before any tag is read.
            string path = MakeWave("float16.wav", Samples(), new BextChunk { Description = "x" });
            byte[] bytes = File.ReadAllBytes(path);
            // Byte 20 is the fmt format tag. Setting it to 3 (IEEE float) while the file keeps 16
            // bits per sample makes the parse return 0. The first error then names the bit depth,
            // and no tags are read.
            bytes[20] = 3;
            File.WriteAllBytes(path, bytes);
            errors.Clear();
            using (var parser = new ChunkParser())
            {
                Assert.Equal(0, parser.ParseWaveTags(path, new ImportingParameter(), errors));
                Assert.Empty(parser.tags);
                Assert.Contains("wrong bits per sample=16", errors[0]);
            }
        }

        [Fact]
        public void CatalogueValuesWrittenByTheChunkWritersReadBackAndAudioIsUnchanged()
        {
            byte[] pcm = Samples();
            string path = MakeWave("burnin.wav", pcm);
            var sound = new Sound
            {
                description = "Thunder roll, distant", originator = "Storm team",
                project_name = "Weather", scene = "4", take = "2",
            };

            // iXML as a metadata edit writes it, field by field (its FillFromSound needs the main
            // view model for the sync point); bext as the burn-in writes it, filled from the sound.
            // LISTChunkWriter is internal to the app.
            using (var ixmlWriter = new iXMLTailWriter(true))
            {
                Assert.True(ixmlWriter.Open(path));
                foreach (var field in new[] { "project_name", "scene", "take", "description" })
                    Assert.True(ixmlWriter.SetiXMLParameter((iXMLParameterType)iXMLTailWriter.GetiXMLParameterType(field),
                        (string)sound.GetValue(field)));
                Assert.True(ixmlWriter.Write());
            }
            using (var bextWriter = new BextTransferWriter(false))
            {
                Assert.True(bextWriter.Open(path));
                Assert.True(bextWriter.FillFromSound(sound));
                // Write(false) is the plain write. The test for a changed AIFF shows that
                // Write(true) also clears UMID and OriginatorReference.
                Assert.True(bextWriter.Write(false));
            }

            var tags = ParseTags(path, out _);
            Assert.Equal("Thunder roll, distant", tags["WAV.BEXT.Description"]);
            Assert.Equal("Storm team", tags["WAV.BEXT.Originator"]);
            Assert.Equal("Weather", tags["WAV.IXML.BWF.Project"]);
            Assert.Equal("4", tags["WAV.IXML.BWF.Scene"]);
            Assert.Equal("2", tags["WAV.IXML.BWF.Take"]);
            // The description is written into both chunks: by the iXML writer field by field, and
            // by the bext writer from the Sound.
            Assert.Equal("Thunder roll, distant", tags["WAV.IXML.BWF.Description"]);
            // Neither writer may touch the audio, so the data chunk must match the generated
            // samples byte for byte.
            Assert.Equal(pcm, DataOf(path));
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
                // Three points replace the file's cue state. The bext chunk already in the file
                // has to survive this write, as checked below.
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
                // The bext written by MakeWave must still be present after both the cue write and
                // the ID3 write.
                Assert.Equal("Rain on tin roof", new BextChunk(reader.chunkList.Single(c => c.signature == "bext")).Description);
            }
            using (var id3Reader = new ID3RiffWriter())
            {
                // ID3RiffWriter also serves as the reader: Open loads the file's tag into its
                // ID3v2 property.
                Assert.True(id3Reader.Open(path));
                var read = new ID3v2QuickWrapper(id3Reader.ID3v2);
                Assert.Equal("Rain", read.Title);
                Assert.Equal("Field team", read.Artist);
                Assert.Equal("Ambience", read.Genre);
            }
        }

        [Fact]
        public void BextWrittenTwiceToAnAiffWithAnOddChunkLeavesOneBextAndTheOtherChunksWhole()
        {
            string path = MakeAiff("wind.aif");
            // The second write must replace the first bext, not add another.
            for (int i = 0; i < 2; i++)
                using (var bextWriter = new BextTransferWriter(false))
                {
                    Assert.True(bextWriter.Open(path));
                    Assert.True(bextWriter.Write(false));
                }

            // The bext ends up first and an iXML chunk is appended at the end. NAME's pad byte
            // must have been respected, or the ids after it would be misread.
            Assert.Equal(new[] { "bext", "COMM", "NAME", "SSND", "iXML" }, AiffChunkIds(path));
            using var parser = new ChunkParser();
            Assert.Equal(1, parser.ParseAifTags(path, new ImportingParameter(), new StringCollection()));
            Assert.Equal("Wind gust", parser.tags.Single(t => t.Chunk == "AIF.NAME").Value.TrimEnd('\0'));
        }

        [Fact]
        public void BextWrittenForAChangedAiffClearsItsUmidAndOriginatorReference()
        {
            var bext = new BextChunk { Description = "Wind gust", OriginatorReference = "REF0042", UMID = "UMID0042" };
            string path = MakeAiff("changed.aif", ("bext", bext.data));
            using (var bextWriter = new BextTransferWriter(false))
            {
                Assert.True(bextWriter.Open(path));
                // Write(true) marks the sound as changed, which clears UMID and
                // OriginatorReference while keeping the description.
                Assert.True(bextWriter.Write(true));
            }

            // The writer puts its bext first, right after FORM and the form type.
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal("bext", Encoding.ASCII.GetString(b, 12, 4));
            // The bext length is the big-endian size at bytes 16–19. Its body starts at 20, right
            // after the chunk header.
            var written = new BextChunk(new Chunk(0, "bext", b.Skip(20).Take((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19]).ToArray()));
            Assert.Equal("", written.OriginatorReference);
            // UMID is a fixed-size field padded with NULs, so only its trimmed text is compared.
            Assert.Equal("", written.UMID.TrimEnd('\0'));
            Assert.Equal("Wind gust", written.Description);
        }

        [Fact]
        public void BextWrittenToAnEightBitWaveWithAnOddSampleCountKeepsTheSizesAndAudio()
        {
            // 8001 bytes give an odd-length data chunk.
            byte[] pcm = Samples().Take(8001).ToArray();
            string path = MakeWave("odd.wav", pcm);
            byte[] bytes = File.ReadAllBytes(path);
            BitConverter.GetBytes(8000).CopyTo(bytes, 28); // bytes per second
            // With 8000 bytes per second, block align 1 and 8 bits, the 8001 bytes are 8001
            // one-byte samples. The writer must keep the RIFF size consistent with this odd data
            // chunk.
            bytes[32] = 1; bytes[34] = 8;                  // block align 1, 8 bits
            File.WriteAllBytes(path, bytes);

            using (var bextWriter = new BextTransferWriter(false))
            {
                Assert.True(bextWriter.Open(path));
                Assert.True(bextWriter.Write(false));
            }

            // After the bext insert, RIFF size must still equal the file length − 8.
            Assert.Equal(new FileInfo(path).Length - 8, BitConverter.ToInt32(File.ReadAllBytes(path), 4));
            Assert.Equal(pcm, DataOf(path));
        }

        [Fact]
        public void CueWithALoopWrittenToAWaveWithoutCueKeepsTheLoop()
        {
            string path = MakeWave("loop.wav", Samples());
            var smpl = new byte[36 + 24];
            // smpl layout: the loop count is at 28, in the 36-byte header. Each 24-byte loop
            // record holds its cue id at +0, its type at +4 (0 here), its start at +8 and its end
            // at +12.
            BitConverter.GetBytes(1).CopyTo(smpl, 28);      // one loop
            BitConverter.GetBytes(1).CopyTo(smpl, 36);      // its id
            BitConverter.GetBytes(400).CopyTo(smpl, 44);    // start
            BitConverter.GetBytes(12000).CopyTo(smpl, 48);  // end

            using (var cueWriter = new CueTransferWriter())
            {
                Assert.True(cueWriter.Open(path));
                // The smpl chunk is passed alongside one cue at 400. It must come back byte for
                // byte unchanged, its loop included.
                Assert.True(cueWriter.Write(Cues(400), null, new Chunk(0, "smpl", smpl)));
            }

            using var reader = new WaveStreamReader(path);
            Assert.Equal(smpl, reader.chunkList.Single(c => c.signature == "smpl").data);
        }

        [Fact]
        public void ALoopSharingTheIdOfAPlainCueLeavesTheCueAndTheLoopsAfterIt()
        {
            // A cue (id 1) at 400 as a plain marker; smpl loops with ids 1 and 2, the second from 6000 to 9000.
            var smpl = new byte[36 + 2 * 24];
            // The second loop record starts at 36 + 24 = 60, so its start is at 68 and its end at
            // 72.
            BitConverter.GetBytes(2).CopyTo(smpl, 28);
            BitConverter.GetBytes(1).CopyTo(smpl, 36);
            BitConverter.GetBytes(1000).CopyTo(smpl, 44);
            BitConverter.GetBytes(4000).CopyTo(smpl, 48);
            BitConverter.GetBytes(2).CopyTo(smpl, 60);
            BitConverter.GetBytes(6000).CopyTo(smpl, 68);
            BitConverter.GetBytes(9000).CopyTo(smpl, 72);
            string path = MakeWave("shared.wav", Samples(), Cues(400), new Chunk(0, "smpl", smpl));

            var marks = elvezo.MarkerClass.LoadMarkerInfo(path);
            // Expected markers: the cue at 400 as a point (length 0, type 0), and loop id 2 as a
            // loop from 6000 spanning 9000 − 6000 = 3000 samples with type 1. Loop id 1
            // (1000–4000), which shares its id with the cue, yields no marker of its own.
            Assert.Equal(new[] { (400L, 0L, 0), (6000L, 3000L, 1) },
                marks.Select(m => (m.SamplePosition, m.SampleCount, m.LoopType)).OrderBy(m => m.Item1));
        }

        [Fact]
        public void CueRewrittenInAWaveWithAnInfoListKeepsTheList()
        {
            var list = new LISTChunk { Artist = "Jane", Track_Title = "Door" };
            list.Load();
            // The old cue (one point at 100) lies before the LIST chunk. Rewriting it must not
            // drop LIST.
            string path = MakeWave("info.wav", Samples(), Cues(100), list);

            using (var cueWriter = new CueTransferWriter())
            {
                Assert.True(cueWriter.Open(path));
                Assert.True(cueWriter.Write(Cues(400, 9000)));
            }

            var tags = ParseTags(path, out _);
            Assert.Equal("Jane", tags["WAV.LIST.Artist"]);
            // The new points replace the old one rather than being added to it.
            Assert.Equal("400,9000", tags["WAV.CUE.PlayOrderPosition"]);
        }

        [Fact]
        public void Id3WriterSavesItsOwnFileTagWhileASecondWriterIsOpen()
        {
            Chunk Id3(string title)
            {
                var id3 = new ID3v2();
                new ID3v2QuickWrapper(id3) { Title = title };
                return new Chunk(0, "id3 ", id3.GetVersion3Buffer());
            }
            string door = MakeWave("door.wav", Samples(), Id3("Door"));
            string window = MakeWave("window.wav", Samples(), Id3("Window"));

            // Two writers are open at once on different files. Only the door writer saves, and its
            // save must carry its own file's title, not the other writer's.
            using (var doorWriter = new ID3ChunkWriter(door))
            using (var windowWriter = new ID3ChunkWriter(window))
            {
                doorWriter.Genre = "Foley";
                Assert.True(doorWriter.Save());
            }

            using var check = new ID3ChunkWriter(door);
            // The title read from the file survives alongside the newly set genre.
            Assert.Equal("Door", check.Track_Title);
            Assert.Equal("Foley", check.Genre);
        }

        [Fact]
        public void Id3Version4YearIsKeptWhenWrittenToAWave()
        {
            string path = MakeWave("year.wav", Samples());
            // A version 2.4 tag. It is checked by the frame's text alone, because ID3 v2.3 and
            // v2.4 store the year in different frames.
            var tag = new ID3v2 { TagVersion = new ID3Version(4, 0) };
            new ID3v2QuickWrapper(tag) { Title = "Rain", Year = "1999" };

            using (var id3Writer = new ID3RiffWriter())
            {
                Assert.True(id3Writer.Open(path));
                Assert.True(id3Writer.Write(tag));
            }

            using var id3Reader = new ID3RiffWriter();
            Assert.True(id3Reader.Open(path));
            Assert.Contains(id3Reader.ID3v2.Frames, f => f is TextFrame t && t.Text == "1999");
        }

        [Fact]
        public void ZeroTailOnAWaveWithoutBextKeepsItsChunksAndHeaderSize()
        {
            byte[] pcm = Samples();
            // An axml block as the app formats it (no declaration).
            string indexes = System.Xml.Linq.XElement.Parse("<BWav_Indexes><BWav_Index>01</BWav_Index><BWav_Start>0:00</BWav_Start>" +
                "<BWav_Time>0:00</BWav_Time><BWav_Description>Door slam</BWav_Description></BWav_Indexes>").ToString();
            string source = MakeWave("tail.wav", pcm, new Chunk(0, "axml", Encoding.UTF8.GetBytes(indexes)));
            string output = Path.Combine(dir, "tail_out.wav");

            using (var writer = new ZeroTailWriter())
                Assert.True(writer.Write(source, output, 0.5));

            byte[] bytes = File.ReadAllBytes(output);
            // The output's RIFF size must match its new length, and the axml chunk must be carried
            // over unchanged.
            Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
            Assert.Equal(pcm.Concat(new byte[8000]).ToArray(), DataOf(output));
            using var reader = new WaveStreamReader(output);
            Assert.Contains("<BWav_Description>Door slam</BWav_Description>",
                Encoding.UTF8.GetString(reader.chunkList.Single(c => c.signature == "axml").data));
        }

        [Fact]
        public void DgdaCopiedOntoAWaveWhoseDataIsLastKeepsItsAudio()
        {
            byte[] pcm = Samples();
            byte[] dgda = { 1, 2, 3, 4, 5, 6, 7, 8 };
            string source = MakeWave("dgda.wav", pcm, new Chunk(0, "dgda", dgda));
            // The target file has no dgda chunk, and its data chunk is the last one in the file.
            string output = MakeWave("dgda_out.wav", pcm);

            // The writer does its work through construction and disposal alone. With 1 as its
            // third argument, it copies the source's dgda chunk onto the output.
            using (new DGDAChunkWriter(source, output, 1)) { }

            // RIFF size, audio and the copied dgda bytes are all checked on the output.
            Assert.Equal(new FileInfo(output).Length - 8, BitConverter.ToInt32(File.ReadAllBytes(output), 4));
            Assert.Equal(pcm, DataOf(output));
            using var reader = new WaveStreamReader(output);
            Assert.Equal(dgda, reader.chunkList.Single(c => c.signature == "dgda").data);
        }

        [Fact]
        public void IXmlWrittenToAnAiffWithAnOddLengthChunkKeepsTheSound()
        {
            string path = MakeAiff("odd.aif");
            using (var writer = new iXMLTailWriter(true))
            {
                Assert.True(writer.Open(path));
                Assert.True(writer.SetiXMLParameter((iXMLParameterType)iXMLTailWriter.GetiXMLParameterType("project_name"), "Weather"));
                Assert.True(writer.Write());
            }

            var parms = new ImportingParameter();
            var errors = new StringCollection();
            using var parser = new ChunkParser();
            Assert.Equal(1, parser.ParseAifTags(path, parms, errors));
            // isSSND shows that the sound chunk is still found after the iXML write, past the
            // odd-length NAME.
            Assert.True(parms.isSSND);
            Assert.Equal("Wind gust", parser.tags.Single(t => t.Chunk == "AIF.NAME").Value.TrimEnd('\0'));
            // AIFF iXML tags come back under the chunk name "AIF.IXML.BWF".
            Assert.Equal("Weather", parser.tags.Single(t => t.Chunk == "AIF.IXML.BWF" && t.Name == "Project").Value);
        }

        [Fact]
        public void TagRewritesOfAWaveKeepItsAxmlChunk()
        {
            var old = new ID3v2();
            new ID3v2QuickWrapper(old) { Title = "Door" };
            // iXML and the old tag lie before data, so each writer rewrites the whole file.
            string path = MakeWave("axml.wav", Samples(), new Chunk(0, "axml", Encoding.UTF8.GetBytes(
                "<BWav_Indexes><BWav_Index>01</BWav_Index><BWav_Description>Door slam</BWav_Description></BWav_Indexes>")),
                new Chunk(0, "iXML", Encoding.UTF8.GetBytes("<BWFXML><PROJECT>Doors</PROJECT></BWFXML>")),
                new Chunk(0, "id3 ", old.GetVersion3Buffer()));
            // The axml chunk and the RIFF size are checked after each rewrite, since both writers
            // rebuild the whole file.
            void AxmlIsKept()
            {
                byte[] bytes = File.ReadAllBytes(path);
                Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
                using var reader = new WaveStreamReader(path);
                Assert.Contains("<BWav_Description>Door slam</BWav_Description>",
                    Encoding.UTF8.GetString(reader.chunkList.Single(c => c.signature == "axml").data));
            }

            using (var ixmlWriter = new iXMLTailWriter(true))
            {
                Assert.True(ixmlWriter.Open(path));
                Assert.True(ixmlWriter.SetiXMLParameter((iXMLParameterType)iXMLTailWriter.GetiXMLParameterType("project_name"), "Weather"));
                Assert.True(ixmlWriter.Write());
            }
            AxmlIsKept();
            var tag = new ID3v2();
            new ID3v2QuickWrapper(tag) { Title = "Door slam" };
            using (var id3Writer = new ID3RiffWriter())
            {
                Assert.True(id3Writer.Open(path));
                Assert.True(id3Writer.Write(tag));
            }
            AxmlIsKept();
        }

        [Fact]
        public void AiffRewritesKeepAChunkOverFourMegabytes()
        {
            var old = new ID3v2();
            new ID3v2QuickWrapper(old) { Title = "Wind" };
            // 5 × 2^20 = 5,242,880 bytes cycling through 0–255, so a shifted, truncated or partly
            // copied body fails the byte comparison.
            byte[] big = Enumerable.Range(0, 5 << 20).Select(i => (byte)i).ToArray();
            // iXML and ID3 are not last, so each writer rewrites the file.
            string path = MakeAiff("big.aif", ("iXML", Encoding.UTF8.GetBytes("<BWFXML><PROJECT>Wind</PROJECT></BWFXML>")),
                ("ID3 ", old.GetVersion3Buffer()), ("APPL", big));
            using (var writer = new iXMLTailWriter(true))
            {
                Assert.True(writer.Open(path));
                Assert.True(writer.SetiXMLParameter((iXMLParameterType)iXMLTailWriter.GetiXMLParameterType("project_name"), "Weather"));
                Assert.True(writer.Write());
            }
            // APPL must still be listed after the iXML rewrite, before the ID3 write runs.
            Assert.Contains("APPL", AiffChunkIds(path));
            var tag = new ID3v2();
            new ID3v2QuickWrapper(tag) { Title = "Wind gust" };
            using (var id3Writer = new ID3RiffWriter())
            {
                Assert.True(id3Writer.Open(path));
                Assert.True(id3Writer.Write(tag));
            }

            // Both rewrites move iXML and ID3 to the end of the file, after SSND. The other chunks
            // keep their order.
            Assert.Equal(new[] { "COMM", "NAME", "APPL", "SSND", "iXML", "ID3 " }, AiffChunkIds(path));
            byte[] bytes = File.ReadAllBytes(path);
            // The body right after APPL's 8-byte header must equal the original 5 MiB byte for
            // byte.
            Assert.True(bytes.AsSpan(bytes.AsSpan().IndexOf("APPL"u8) + 8, big.Length).SequenceEqual(big));

            void ApplIsWhole()
            {
                Assert.Contains("APPL", AiffChunkIds(path));
                byte[] b = File.ReadAllBytes(path);
                Assert.True(b.AsSpan(b.AsSpan().IndexOf("APPL"u8) + 8, big.Length).SequenceEqual(big));
            }
            void WriteCues(params int[] positions)
            {
                using var cueWriter = new CueTransferWriter();
                Assert.True(cueWriter.Open(path));
                Assert.True(cueWriter.Write(Cues(positions)));
            }
            // The first cue write appends; the bext write then puts its iXML after the cue, so the
            // second cue write rewrites the file.
            WriteCues(400);
            using (var bextWriter = new BextTransferWriter(false))
            {
                Assert.True(bextWriter.Open(path));
                Assert.True(bextWriter.Write(false));
            }
            ApplIsWhole();
            // This second cue write is the one that rewrites the file, as the comment above
            // explains. APPL is checked again after it.
            WriteCues(400, 9000);
            ApplIsWhole();
        }
    }
}
