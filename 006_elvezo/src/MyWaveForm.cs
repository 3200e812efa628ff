/*
 * Holds one audio file's compressed waveform: per-channel sample arrays in which every frame takes
 * two consecutive shorts, plus display colours, scaling values and cue markers. A lazily created
 * static Instance is shared across the program, and the load methods replace it rather than
 * filling the object they are called on. Persistence goes through Json.NET files, while the
 * ISerializable constructor and GetObjectData pack colours and markers into plain arrays under
 * fixed keys. The conversion helpers map pixel X positions, frame indices, seconds, sample
 * positions and byte offsets into one another. GetSubWaveArray and GetSubWaveArrayTemp cut frame
 * ranges out of Wave or WaveTemp for drawing.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.WPFSoundVisualizationLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
// MyWaveForm.cs
namespace elvezo
{
    [Serializable]
    public class MyWaveForm : ISerializable
    {
        /// <summary>
        /// Static, so every instance shares one cache path, and each call to the default
        /// constructor overwrites it with the main view model's current path.
        /// </summary>
        public static string sCachePath = "";
        private static MyWaveForm instance;

        /// <summary>
        /// Cue markers in file order; GetObjectData flattens them into parallel text and number
        /// arrays, and the serialization constructor rebuilds them in the same order.
        /// </summary>
        public List<MarkerClass.MarkerStruct> ListMarker;

        /// <summary>
        /// Gives a fresh waveform default colours and scaling, an empty marker list and no samples.
        /// It reads WaveformEngine.Instance and MainWindowViewModel.Instance, so both must be
        /// usable before the first construction, including the implicit one inside the Instance
        /// getter.
        /// </summary>
        public MyWaveForm()
        {
            // 初始化波形数据
            ColorEnvelopPos = Avalonia.Media.Colors.White;
            ColorEnvelopNeg = Avalonia.Media.Colors.White;
            ColorMargin = Avalonia.Media.Colors.LightBlue;
            ColorCenter = Avalonia.Media.Colors.Green;
            FrameResolution = 0.0001;
            CompressedPointCount = WaveformEngine.Instance.pointCount;
            ListMarker = new List<MarkerClass.MarkerStruct>();
            HeightScale = 1.0;
            TotalSampleCount = 0;
            ChannelLength = 0;
            sCachePath = MainWindowViewModel.Instance.sCachePath;
        }

        /// <summary>
        /// The first read creates an instance with defaults. Setting null clears it, so the next
        /// read builds a new default object; the load methods assign the private field directly and
        /// bypass this setter.
        /// </summary>
        public static MyWaveForm Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MyWaveForm();
                }
                return instance;
            }
            set
            {
                if (value == null)
                {
                    instance = null;
                    return;
                }

                instance = value;
            }
        }

        /// <summary>
        /// Rebuilds a waveform from SerializationInfo using the keys written by GetObjectData.
        /// Required keys throw if absent, while the cue keys are tried in two spellings and fall
        /// back to null, so data without markers still loads.
        /// </summary>
        public MyWaveForm(SerializationInfo info, StreamingContext ctxt)
        {
            ChannelNumber = (int)info.GetValue("ChannelNumber", typeof(int));
            FramesToRender = (int)info.GetValue("FramesToRender", typeof(int));
            var colorEnvelop = (short[])info.GetValue("ColorEnvelop", typeof(short[]));
            var colorCenter = (short[])info.GetValue("ColorCenter", typeof(short[]));
            var colorMargin = (short[])info.GetValue("ColorMargin", typeof(short[]));
            // Four-entry colour arrays are stored as R, G, B, A, so index 3 is read as alpha;
            // arrays of any other length are treated as plain RGB and the colours come out opaque.
            if (colorEnvelop.Length == 4)
            {
                ColorEnvelopPos = Avalonia.Media.Color.FromArgb((byte)colorEnvelop[3], (byte)colorEnvelop[0],
                    (byte)colorEnvelop[1], (byte)colorEnvelop[2]);
                ColorEnvelopNeg = Avalonia.Media.Color.FromArgb((byte)colorEnvelop[3], (byte)colorEnvelop[0],
                    (byte)colorEnvelop[1], (byte)colorEnvelop[2]);
                ColorCenter = Avalonia.Media.Color.FromArgb((byte)colorEnvelop[3], (byte)colorCenter[0], (byte)colorCenter[1],
                    (byte)colorCenter[2]);
                ColorMargin = Avalonia.Media.Color.FromArgb((byte)colorEnvelop[3], (byte)colorMargin[0], (byte)colorMargin[1],
                    (byte)colorMargin[2]);
            }
            else
            {
                ColorEnvelopPos = Avalonia.Media.Color.FromRgb((byte)colorEnvelop[0],
                    (byte)colorEnvelop[1], (byte)colorEnvelop[2]);
                ColorEnvelopNeg = Avalonia.Media.Color.FromRgb((byte)colorEnvelop[0],
                    (byte)colorEnvelop[1], (byte)colorEnvelop[2]);
                ColorCenter = Avalonia.Media.Color.FromRgb((byte)colorCenter[0], (byte)colorCenter[1],
                    (byte)colorCenter[2]);
                ColorMargin = Avalonia.Media.Color.FromRgb((byte)colorMargin[0], (byte)colorMargin[1],
                    (byte)colorMargin[2]);
            }

            FrameResolution = (double)info.GetValue("FrameResolution", typeof(double));
            CompressedPointCount = (int)info.GetValue("CompressedPointCount", typeof(int));
            FileName = (string)info.GetValue("FileName", typeof(string));
            Wave = (short[][])info.GetValue("Wave", typeof(short[][]));

            string[] cueTexts;
            try
            {
                // GetValue throws when the key is missing, so the lowercase key written by
                // GetObjectData is tried first and the capitalised one second.
                cueTexts = (string[])info.GetValue("cueTexts", typeof(string[]));
            }
            catch
            {
                try
                {
                    cueTexts = (string[])info.GetValue("CueTexts", typeof(string[]));
                }
                catch
                {
                    cueTexts = null;
                }
            }

            int[][] cueInfo;
            try
            {
                cueInfo = (int[][])info.GetValue("cueInfo", typeof(int[][]));
            }
            catch
            {
                try
                {
                    cueInfo = (int[][])info.GetValue("CueInfo", typeof(int[][]));
                }
                catch
                {
                    cueInfo = null;
                }
            }

            HeightScale = (double)info.GetValue("HeightScale", typeof(double));
            TotalSampleCount = (long)info.GetValue("TotalSampleCount", typeof(long));
            ChannelLength = (double)info.GetValue("ChannelLength", typeof(double));
            Scales = (double[])info.GetValue("Scales", typeof(double[]));
            ListMarker = new List<MarkerClass.MarkerStruct>();
            // Each marker pairs cueTexts[i] with row cueInfo[i], whose six entries are read in the
            // order 0 SampleCount, 1 SampleOffset, 2 SamplePosition, 3 LoopLength, 4 LoopType, 5
            // PlayCount. If cueInfo is null or has fewer rows, the empty catch keeps the markers
            // built so far and drops the rest.
            try
            {
                if (cueTexts != null && cueTexts.Length >= 1)
                {
                    for (var i = 0; i < cueTexts.Length; i++)
                    {
                        var marker = new MarkerClass.MarkerStruct();
                        marker.SampleCount = cueInfo[i][0];
                        marker.SampleOffset = cueInfo[i][1];
                        marker.SamplePosition = cueInfo[i][2];
                        marker.Text = cueTexts[i];
                        marker.LoopLength = cueInfo[i][3];
                        marker.LoopType = cueInfo[i][4];
                        marker.PlayCount = cueInfo[i][5];
                        ListMarker.Add(marker);
                    }
                }
            }
            catch
            {
            }
        }

        public Avalonia.Media.Color ColorCenter { get; set; }

        public Avalonia.Media.Color ColorMargin { get; set; }

        public Avalonia.Media.Color ColorEnvelopPos { get; set; }
        public Avalonia.Media.Color ColorEnvelopNeg { get; set; }
        public string FileName { get; set; }
        public double FrameResolution { get; set; }
        public double ChannelLength { get; set; }
        public int FramesToRender { get; set; }
        /// <summary>
        /// One array per channel; frame n occupies entries 2n and 2n+1, so a channel of length L
        /// holds L / 2 frames, and every frame helper below counts frames from Wave[0] alone.
        /// </summary>
        public short[][] Wave { get; set; }
        /// <summary>
        /// Second sample set that may have a different length from Wave; GetSubWaveArrayTemp maps
        /// frame indices from Wave proportionally into it, and ReverseWF reverses it together with
        /// Wave.
        /// </summary>
        public short[][] WaveTemp { get; set; }
        public int ChannelNumber { get; set; }
        public int CompressedPointCount { get; set; }
        public double HeightScale { get; set; }
        public long TotalSampleCount { get; set; }
        public double[] Scales { get; set; }

        public int[] ColorEnvelop { get; set; }
        public string CueInfo { get; set; }
        public string CueTexts { get; set; }

        /// <summary>
        /// Writes the fields the serialization constructor reads. Colours go out as four-entry R,
        /// G, B, A arrays, and markers as a text array plus rows of six numbers in the same order
        /// the constructor reads them back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            //pack the waveform data with the "Color" data, cue answer data
            var colorEnv1 = new short[] { ColorEnvelopPos.R, ColorEnvelopPos.G, ColorEnvelopPos.B, ColorEnvelopPos.A };
            var colorEnv2 = new short[] { ColorEnvelopNeg.R, ColorEnvelopNeg.G, ColorEnvelopNeg.B, ColorEnvelopNeg.A };
            var colorCenter = new short[] { ColorCenter.R, ColorCenter.G, ColorCenter.B, ColorCenter.A };
            var colorMargin = new short[] { ColorMargin.R, ColorMargin.G, ColorMargin.B, ColorMargin.A };
            // A null marker list is written as empty arrays rather than skipped, so both cue keys
            // are always present.
            var cueNumber = 0;
            if (ListMarker != null)
            {
                cueNumber = ListMarker.Count;
            }

            var cueText = new string[cueNumber];
            var cueInfo = new long[cueNumber][];
            for (var i = 0; i < cueNumber; i++)
            {
                cueText[i] = ListMarker[i].Text;
                cueInfo[i] = new long[6];
                cueInfo[i][0] = ListMarker[i].SampleCount;
                cueInfo[i][1] = ListMarker[i].SampleOffset;
                cueInfo[i][2] = ListMarker[i].SamplePosition;
                cueInfo[i][3] = ListMarker[i].LoopLength;
                cueInfo[i][4] = ListMarker[i].LoopType;
                cueInfo[i][5] = ListMarker[i].PlayCount;
            }

            info.AddValue("ChannelNumber", ChannelNumber);
            info.AddValue("FramesToRender", FramesToRender);
            info.AddValue("ColorEnvelop", colorEnv1);
            info.AddValue("ColorCenter", colorCenter);
            info.AddValue("ColorMargin", colorMargin);
            info.AddValue("FrameResolution", FrameResolution);
            info.AddValue("CompressedPointCount", CompressedPointCount);
            info.AddValue("FileName", FileName);
            info.AddValue("Wave", Wave);
            info.AddValue("cueInfo", cueInfo);
            info.AddValue("cueTexts", cueText);
            info.AddValue("HeightScale", HeightScale);
            info.AddValue("TotalSampleCount", TotalSampleCount);
            info.AddValue("ChannelLength", ChannelLength);
            info.AddValue("Scales", Scales);
        }

        /// <summary>
        /// Writes this object as JSON to the shared static cache path and creates the folder first.
        /// Nothing is written when the path is empty or contains "blankAudio". A write failure is
        /// logged to the console and rethrown to the caller.
        /// </summary>
        public void WaveFormSaveToFile()
        {
            if ((String.IsNullOrEmpty(sCachePath) || sCachePath.Contains("blankAudio")))
            {
                return;
            }

            var sCachePathFolder = Path.GetDirectoryName(sCachePath);
            if (!Directory.Exists(sCachePathFolder))
            {
                Directory.CreateDirectory(sCachePathFolder);
            }

            try
            {
                //无损 原始格式
                string jsonString = JsonConvert.SerializeObject(this);
                File.WriteAllText(sCachePath, jsonString);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to Serialize. Reason: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The argument, despite its name, is used as the full cache file path: its directory is
        /// created and the file itself is overwritten. When it is null the view model's current
        /// cache path is used instead, and an empty result writes nothing.
        /// </summary>
        public void WaveFormSaveToJSONFile(string sCachePathFolder = null)
        {
            var sCachePathF = "";
            if (sCachePathFolder == null)
            {
                sCachePathF = MainWindowViewModel.Instance.sCachePath;
            }
            else
            {
                sCachePathF = sCachePathFolder;
            }

            if (String.IsNullOrEmpty(sCachePathF))
            {
                return;
            }

            var sCPF = Path.GetDirectoryName(sCachePathF);
            try
            {
                //无损 原始格式
                if (!Directory.Exists(sCPF))
                {
                    Directory.CreateDirectory(sCPF);
                }

                string jsonString = JsonConvert.SerializeObject(this);
                File.WriteAllText(sCachePathF, jsonString);
            }
            catch (Exception ex)
            {
                if (MainWindowViewModel.Instance.bIsBuilding == false)
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Utils.SetMark("Can't Write .wf Cache", true);
                    });
                }

                Console.WriteLine("Failed to Json Serialize. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or empty path resets this object's point count, resolution, height scale and
        /// sample count to the constructor defaults and returns false. On success the parsed object
        /// replaces the static instance, leaving this object unchanged, so callers must read
        /// Instance afterwards.
        /// </summary>
        public bool WaveFormLoadFromFile(string sCachePath)
        {
            var bFlag = false;
            var sMediaFile = FileName;
            var sMediaName = Path.GetFileNameWithoutExtension(sMediaFile);
            if (String.IsNullOrEmpty(sCachePath) || !File.Exists(sCachePath))
            {
                bFlag = false;
                CompressedPointCount = WaveformEngine.Instance.pointCount;
                FrameResolution = 0.0001;
                HeightScale = 1.0;
                TotalSampleCount = 0;
                return bFlag;
            }

            try
            {
                //无损 原始格式
                string jsonString = File.ReadAllText(sCachePath);
                // Assigns the private field, so the Instance setter's null handling is skipped; a
                // parse error leaves the previous instance in place and returns false.
                instance = JsonConvert.DeserializeObject<MyWaveForm>(jsonString);
                bFlag = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to deserialize. Reason: " + ex.Message);
            }

            return bFlag;
        }

        /// <summary>
        /// Handles a missing file the same way as WaveFormLoadFromFile. It reads through a
        /// StreamReader, and if parsing fails it closes the reader and retries through
        /// WaveFormLoadFromFile, which reads the whole file with File.ReadAllText and parses it
        /// again.
        /// </summary>
        public bool WaveFormLoadFromJSONFile(string sCachePath)
        {
            var bFlag = false;
            var sMediaFile = FileName;
            var sMediaName = Path.GetFileNameWithoutExtension(sMediaFile);
            if (String.IsNullOrEmpty(sCachePath) || !File.Exists(sCachePath))
            {
                bFlag = false;
                CompressedPointCount = WaveformEngine.Instance.pointCount;
                FrameResolution = 0.0001;
                HeightScale = 1.0;
                TotalSampleCount = 0;
                return bFlag;
            }

            using (var jsonStream = new StreamReader(sCachePath))
            {
                try
                {
                    //无损 原始格式
                    string jsonString = jsonStream.ReadToEnd();
                    instance = JsonConvert.DeserializeObject<MyWaveForm>(jsonString);
                    bFlag = true;
                }
                catch (Exception ex)
                {
                    // The reader is closed before the retry so the second read of the same file is
                    // not made while this handle is still open; the using block disposes it again
                    // on exit.
                    if (jsonStream != null) jsonStream.Close();
                    try
                    {
                        // A successful retry returns true at once, so only the retry's failure
                        // message is skipped; when both attempts fail, both messages are printed.
                        if (this.WaveFormLoadFromFile(sCachePath))
                        {
                            bFlag = true;
                            return bFlag;
                        }
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine("Failed to WF Deserialize. Reason: " + ex1.Message);
                    }

                    Console.WriteLine("Failed to Json Deserialize. Reason: " + ex.Message);
                }
            }

            return bFlag;
        }

        /// <summary>
        /// Same parse as WaveFormLoadFromFile, but a missing file returns false without resetting
        /// any fields on this object.
        /// </summary>
        public bool WaveFormLocalCloud(string sCachePath)
        {
            var bFlag = false;
            if (String.IsNullOrEmpty(sCachePath) || !File.Exists(sCachePath))
            {
                return false;
            }

            try
            {
                //无损 原始格式
                string jsonString = File.ReadAllText(sCachePath);
                instance = JsonConvert.DeserializeObject<MyWaveForm>(jsonString);
                bFlag = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to Deserialize. Reason: " + ex.Message);
            }

            return bFlag;
        }

        /// <summary>
        /// Parses through a StreamReader and falls back to WaveFormLocalCloud on error. The
        /// fallback's result is discarded, so this returns false after any first-attempt failure,
        /// even when the fallback has replaced Instance.
        /// </summary>
        public bool WaveFormLocalCloudJSON(string sCachePath)
        {
            var bFlag = false;
            if (String.IsNullOrEmpty(sCachePath) || !File.Exists(sCachePath))
            {
                return false;
            }

            using (var jsonStream = new StreamReader(sCachePath))
            {
                try
                {
                    //无损 原始格式
                    string jsonString = jsonStream.ReadToEnd();
                    instance = JsonConvert.DeserializeObject<MyWaveForm>(jsonString);
                    bFlag = true;
                }
                catch (Exception ex)
                {
                    _ = WaveFormLocalCloud(sCachePath);
                    Console.WriteLine("Failed to Json deserialize. Reason: " + ex.Message);
                }
                finally
                {
                    if (jsonStream != null) jsonStream.Close();
                }
            }

            return bFlag;
        }

        // Start->-1时 为0  end->-1时 为数组长度
        public int GetFramePositionFromXWithWave(long WaveLen, int X, int width, int first, int end)
        {
            var framePos = 0;
            if (WaveLen < 1)
            {
                return framePos;
            }

            if (first == -1)
            {
                first = 0;
            }

            if (end == -1)
            {
                // Two shorts per frame, so the default end is the frame count, one past the last
                // frame index.
                end = (int)(WaveLen / 2);
            }

            if (X > width)
            {
                X = width;
            }

            // The absolute span lets end come before first, yet the offset is still added to
            // first, so a reversed range maps past first rather than towards end.
            var Lengend = Math.Abs(end - first);
            if (width != 0)
            {
                var sScale = (X * 1.0) / width;
                var iLen = (int)Math.Round(sScale * Lengend);
                framePos = first + iLen;
            }

            return framePos;
        }

        /// <summary>
        /// Same mapping as GetFramePositionFromXWithWave, but the length comes from Wave[0]; it
        /// returns 0 when Wave is null or its first channel is empty.
        /// </summary>
        public int GetFramePositionFromX(int X, int width, int first, int end)
        {
            var framePos = 0;
            if (Wave == null || Wave.Length < 1 || Wave[0].Length < 1)
            {
                return framePos;
            }

            if (first == -1)
            {
                first = 0;
            }

            if (end == -1)
            {
                end = Wave[0].Length / 2;
            }

            if (X > width)
            {
                X = width;
            }

            var Lengend = Math.Abs(end - first);
            if (width != 0)
            {
                var sScale = (X * 1.0) / width;
                var iLen = (int)Math.Round(sScale * Lengend);
                framePos = first + iLen;
            }

            return framePos;
        }

        /// <summary>
        /// Converts a frame index to seconds with waveLen as the channel length in shorts. Frame -1
        /// means the start (0) or the end (ChannelLength), depending on startFlag. For example,
        /// waveLen = 2000 (1000 frames), frame = 500 and ChannelLength = 8 give 500 / 1000 * 8 = 4
        /// seconds.
        /// </summary>
        public double FrameToSecWithWave(long waveLen, int frame, bool startFlag)
        {
            double sec = 0;
            if (frame == -1)
            {
                if (startFlag)
                {
                    return sec;
                }

                return ChannelLength;
            }

            if (waveLen < 1)
            {
                return sec;
            }

            var Lengend = (int)(waveLen / 2);
            // Writes the channel length to the log on every call, so calling this once per pixel
            // or frame produces one log line each time.
            Utils.LogWrite(LogEventType.Information, "ChannelLength = " + ChannelLength.ToString());
            sec = frame * 1.0 / Lengend * ChannelLength;
            return sec;
        }

        /// <summary>
        /// Inverse of FrameToSec: with 1000 frames and ChannelLength = 10, sec = 2.5 gives 250. The
        /// cast truncates towards zero, and -1 is returned when there are no samples or the length
        /// is zero.
        /// </summary>
        public int SecToFrame(double sec)
        {
            var nframe = -1;
            if (Wave == null || Wave.Length == 0 || Wave[0].Length == 0 || ChannelLength == 0)
            {
                return nframe;
            }

            var Lengend = Wave[0].Length / 2;
            nframe = (int)(sec / ChannelLength * Lengend);
            return nframe;
        }

        /// <summary>
        /// Same as FrameToSecWithWave but the frame count comes from Wave[0]; without samples it
        /// returns 0 for every frame except -1.
        /// </summary>
        public double FrameToSec(int frame, bool startFlag)
        {
            double sec = 0;
            if (frame == -1)
            {
                if (startFlag)
                {
                    return sec;
                }

                return ChannelLength;
            }

            if (Wave == null || Wave.Length < 1 || Wave[0].Length < 1)
            {
                return sec;
            }

            var Lengend = Wave[0].Length / 2;
            sec = frame * 1.0 / Lengend * ChannelLength;
            return sec;
        }

        /// <summary>
        /// Scales a frame index to a position within total samples: frame 250 of 1000 with total =
        /// 44100 gives 11025. Frame -1 means 0 or total, depending on startFlag, and is checked
        /// before Wave, so it works even without samples.
        /// </summary>
        public long GetSamplePosition(int frame, long total, bool startFlag)
        {
            long samplepos = 0;
            //-1 表示从头还是末尾
            if (frame == -1)
            {
                if (startFlag)
                {
                    return 0;
                }

                return total;
            }

            if (Wave == null || Wave.Length < 1 || Wave[0].Length < 1)
            {
                return 0;
            }

            var Lengend = Wave[0].Length / 2;
            samplepos = (long)(frame * 1.0 / Lengend * total);
            return samplepos;
        }

        /// <summary>
        /// Copies frames start through end, both inclusive, from each channel, two shorts per
        /// frame. For example, start = 10 and end = 19 copy 20 shorts from index 20. The value -1
        /// selects the first or last frame, and both bounds are clamped to the frame range of
        /// Wave[0].
        /// </summary>
        public short[][] GetSubWaveArray(int start, int end)
        {
            if (Wave == null || Wave.Length < 1 || Wave[0].Length < 1)
            {
                return null;
            }

            if (start == -1)
            {
                start = 0;
            }

            if (end == -1)
            {
                end = Wave[0].Length / 2 - 1;
            }

            start = Math.Max(start, 0);
            end = Math.Min(end, Wave[0].Length / 2 - 1);
            // The result has ChannelNumber rows while the copy reads Wave[i], so Wave must have at
            // least ChannelNumber channels, each at least as long as Wave[0].
            var subarray = new short[ChannelNumber][];
            try
            {
                //复制切片音频
                for (var i = 0; i < ChannelNumber; i++)
                {
                    // A range must span at least two frames; a single frame or an inverted range
                    // yields a placeholder frame of two zeros, so drawing code still receives a
                    // non-empty row.
                    if (end - start > 0)
                    {
                        var len = Math.Min((end - start + 1) * 2, Wave[0].Length);
                        if (len > 0)
                        {
                            // Trims the copy so it stops at the end of the channel; with the
                            // clamped end this only matters when the inclusive range would run
                            // past the last short.
                            if (start * 2 + len > Wave[0].Length)
                            {
                                len = Wave[0].Length - start * 2;
                            }

                            subarray[i] = new short[len];
                            Array.ConstrainedCopy(Wave[i], start * 2, subarray[i], 0, len);
                        }
                    }
                    else
                    {
                        subarray[i] = new short[2];
                        subarray[i][0] = 0;
                        subarray[i][1] = 0;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.SetMark("WF Drawing Error: GSAWAT", true);
                Utils.LogWrite(LogEventType.Error, "Drawing Error: GSAWAT - " + e.ToString());
            }

            return subarray;
        }

        /// <summary>
        /// Proportional byte offset rounded to the nearest byte: sec = 2.5, totalSecond = 10 and
        /// totalByte = 1000 give 250. A total duration of zero returns 0.
        /// </summary>
        public long SecToBytes(double sec, long totalByte, double totalSecond)
        {
            long posBytes = 0;
            if (totalSecond != 0)
            {
                posBytes = (long)Math.Round(totalByte * (sec / totalSecond));
            }

            return posBytes;
        }

        /// <summary>
        /// Takes start and end as frame indices of Wave and rescales them by the ratio of the two
        /// lengths before cutting from WaveTemp. For example, Wave[0] of 2000 shorts and
        /// WaveTemp[0] of 8000 give a ratio of 4, so frames 10 to 19 become 40 to 76. Wave must be
        /// non-null because its length is read for the ratio.
        /// </summary>
        public short[][] GetSubWaveArrayTemp(int start, int end)
        {
            if (WaveTemp == null || WaveTemp.Length < 1 || WaveTemp[0].Length < 1)
            {
                return null;
            }

            if (start == -1)
            {
                start = 0;
            }

            if (end == -1)
            {
                // This default is already a WaveTemp frame index but is still multiplied by the
                // ratio below; the clamp that follows pulls it back to the last frame of WaveTemp.
                end = WaveTemp[0].Length / 2 - 1;
            }

            var scalex = WaveTemp[0].Length * 1.0 / Wave[0].Length;
            start = Math.Max((int)Math.Round(start * scalex), 0);
            end = Math.Min((int)Math.Round(end * scalex), WaveTemp[0].Length / 2 - 1);
            var subarray = new short[ChannelNumber][];
            try
            {
                //复制切片音频
                for (var i = 0; i < ChannelNumber; i++)
                {
                    if (end - start > 0)
                    {
                        var len = Math.Min((end - start + 1) * 2, WaveTemp[0].Length);
                        if (len > 0)
                        {
                            if (start * 2 + len > WaveTemp[0].Length)
                            {
                                len = WaveTemp[0].Length - start * 2;
                            }

                            subarray[i] = new short[len];
                            Array.ConstrainedCopy(WaveTemp[i], start * 2, subarray[i], 0, len);
                        }
                    }
                    else
                    {
                        subarray[i] = new short[2];
                        subarray[i][0] = 0;
                        subarray[i][1] = 0;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.SetMark("WF Drawing Error: GSAWAT", true);
                Utils.LogWrite(LogEventType.Error, "Drawing Error: GSAWAT - " + e.ToString());
            }

            return subarray;
        }

        /// <summary>
        /// Reverses every channel of both Wave and WaveTemp end to end. Because the whole array is
        /// reversed, the two shorts inside each frame also swap places. WaveTemp must hold at least
        /// as many channels as Wave, and the lengths of Wave[0] and WaveTemp[0] are used for every
        /// channel.
        /// </summary>
        public void ReverseWF()
        {
            if (Wave == null || Wave.Length == 0 || Wave[0].Length == 0)
            {
                return;
            }

            var wave1 = new short[Wave.Length][];
            var wave2 = new short[Wave.Length][];
            for (var chn = 0; chn < Wave.Length; chn++)
            {
                wave1[chn] = new short[Wave[0].Length];
                for (var i = 0; i < Wave[0].Length; i++)
                {
                    wave1[chn][i] = Wave[chn][Wave[0].Length - i - 1];
                }

                wave2[chn] = new short[WaveTemp[0].Length];
                for (var i = 0; i < WaveTemp[0].Length; i++)
                {
                    wave2[chn][i] = WaveTemp[chn][WaveTemp[0].Length - i - 1];
                }
            }

            // New arrays are built and then swapped in, so any array obtained earlier from Wave or
            // WaveTemp keeps the old order.
            Wave = wave1;
            WaveTemp = wave2;
        }

        /// <summary>
        /// 从第三方JSON文件加载波形数据
        /// </summary>
        /// <param name="jsonFilePath">JSON文件路径</param>
        /// <param name="autogain">是否自动增益</param>
        /// <param name="channels">期望的声道数 (1=Mono, 2=Stereo)</param>
        /// <returns>是否成功加载</returns>
        public bool WaveFormLoadFromThirdPartyJson(string jsonFilePath, bool autogain, int channels)
        {
            // Checks that the file exists and that the converter recognises its format before
            // touching any state, so a rejected file leaves the current waveform intact.
            if (string.IsNullOrEmpty(jsonFilePath) || !File.Exists(jsonFilePath))
            {
                return false;
            }

            try
            {
                // 检查是否为第三方JSON格式
                if (!WaveformConverter.Instance.IsValidThirdPartyWaveform(jsonFilePath))
                {
                    return false;
                }

                // 清理现有资源，防止内存泄漏
                if (Wave != null)
                {
                    Wave = null;
                }
                if (WaveTemp != null)
                {
                    WaveTemp = null;
                }

                // 清理并重新初始化 ListMarker
                ListMarker = new List<MarkerClass.MarkerStruct>();

                // 加载第三方JSON
                var loadedWaveForm = WaveformConverter.Instance.LoadFromJsonFile(jsonFilePath, autogain, channels);
                if (loadedWaveForm != null)
                {
                    // 复制基本属性
                    ChannelNumber = loadedWaveForm.ChannelNumber;

                    Wave = loadedWaveForm.Wave;
                    CompressedPointCount = loadedWaveForm.CompressedPointCount;
                    ChannelLength = loadedWaveForm.ChannelLength;
                    TotalSampleCount = loadedWaveForm.TotalSampleCount;
                    Scales = loadedWaveForm.Scales;

                    HeightScale = loadedWaveForm.HeightScale;
                    FileName = loadedWaveForm.FileName;

                    // 如果有波形数据，复制给WaveTemp
                    if (Wave != null && Wave.Length > 0)
                    {
                        // WaveTemp refers to the same arrays as Wave, so GetSubWaveArrayTemp sees
                        // a ratio of 1 and ReverseWF reverses a freshly built copy for each of the
                        // two.
                        WaveTemp = Wave;
                    }

                    // 复制ListMarker（如果存在）
                    if (loadedWaveForm.ListMarker != null && loadedWaveForm.ListMarker.Count > 0)
                    {
                        ListMarker = new List<MarkerClass.MarkerStruct>();
                        foreach (var marker in loadedWaveForm.ListMarker)
                        {
                            // Each marker is rebuilt field by field into this object's own list,
                            // so later changes to the loaded object's list are not seen here.
                            ListMarker.Add(new MarkerClass.MarkerStruct
                            {
                                SampleCount = marker.SampleCount,
                                SampleOffset = marker.SampleOffset,
                                SamplePosition = marker.SamplePosition,
                                Text = marker.Text,
                                LoopLength = marker.LoopLength,
                                LoopType = marker.LoopType,
                                PlayCount = marker.PlayCount
                            });
                        }
                    }

                    // 强制垃圾回收，释放临时对象
                    GC.Collect(2, GCCollectionMode.Forced);
                    GC.WaitForPendingFinalizers();

                    Utils.DeepLogWrite($"Successfully loaded third-party JSON waveform: {jsonFilePath}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and answered with false rather than rethrown; each channel
                // row is nulled before the arrays are dropped, and a forced collection follows
                // here as well.
                Utils.LogWrite(LogEventType.Error, $"Error loading third-party JSON waveform: {ex.Message}");

                // 加载失败时清理资源
                if (Wave != null)
                {
                    for (int i = 0; i < Wave.Length; i++)
                    {
                        Wave[i] = null;
                    }
                    Wave = null;
                }
                if (WaveTemp != null)
                {
                    for (int i = 0; i < WaveTemp.Length; i++)
                    {
                        WaveTemp[i] = null;
                    }
                    WaveTemp = null;
                }
                ListMarker = new List<MarkerClass.MarkerStruct>();

                GC.Collect(2, GCCollectionMode.Forced);
                GC.WaitForPendingFinalizers();
            }

            return false;
        }
    }
}
