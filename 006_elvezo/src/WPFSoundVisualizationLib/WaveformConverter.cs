using System;
using System.IO;
using System.Linq;
using elvezo.Helper;
using Newtonsoft.Json.Linq;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// Reads the waveform data a sound store sends beside its previews: the JSON of the
    /// audiowaveform tool, { "version", "channels", "sample_rate", "samples_per_pixel", "bits",
    /// "length", "data" }, where data holds a min and a max value per pixel, channel after
    /// channel (8 or 16 bits). It becomes a MyWaveForm in the form WaveformEngine builds itself:
    /// per channel, the max (0 or above) and the min (0 or below) of each point.
    /// </summary>
    public class WaveformConverter
    {
        private static readonly WaveformConverter instance = new WaveformConverter();

        public static WaveformConverter Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True when the file is such JSON: a data array of length x channels min/max pairs.
        /// </summary>
        public bool IsValidThirdPartyWaveform(string jsonFilePath)
        {
            try
            {
                return Read(jsonFilePath, out _, out _, out _, out _, out _, out _);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("IsValidThirdPartyWaveform: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The waveform of the file, null when it is not valid. channels: the channel count to
        /// show (a mono file is repeated on every channel; 0 keeps the file's count). autogain:
        /// the scale is the loudest point's span, else the full 16-bit range.
        /// </summary>
        public MyWaveForm LoadFromJsonFile(string jsonFilePath, bool autogain, int channels)
        {
            if (!Read(jsonFilePath, out int fileChannels, out int sampleRate, out int samplesPerPixel, out int bits,
                    out int length, out JArray data))
            {
                return null;
            }

            int outChannels = channels > 0 ? channels : fileChannels;
            int factor = bits == 8 ? 256 : 1;
            short[][] wave = new short[outChannels][];
            for (int ch = 0; ch < outChannels; ch++)
            {
                int src = Math.Min(ch, fileChannels - 1);
                wave[ch] = new short[length * 2];
                for (int point = 0; point < length; point++)
                {
                    int idx = (point * fileChannels + src) * 2;
                    int min = (int)data[idx] * factor;
                    int max = (int)data[idx + 1] * factor;
                    wave[ch][2 * point] = (short)Math.Clamp(Math.Max(max, 0), 0, short.MaxValue);
                    wave[ch][2 * point + 1] = (short)Math.Clamp(Math.Min(min, 0), short.MinValue, 0);
                }
            }

            double[] scales = new double[outChannels];
            int maxScale = 0;
            if (autogain)
            {
                foreach (short[] w in wave)
                {
                    for (int point = 0; point < length; point++)
                    {
                        maxScale = Math.Max(maxScale, w[2 * point] - w[2 * point + 1]);
                    }
                }
            }
            for (int ch = 0; ch < outChannels; ch++)
            {
                scales[ch] = autogain && maxScale > 0 ? maxScale : 65535;
            }

            long totalSampleCount = (long)length * samplesPerPixel;
            // A new MyWaveForm takes the main window's cache path; the one the engine set stays.
            string cachePath = MyWaveForm.sCachePath;
            var waveForm = new MyWaveForm
            {
                FileName = jsonFilePath,
                ChannelNumber = outChannels,
                Wave = wave,
                CompressedPointCount = length,
                FramesToRender = length,
                TotalSampleCount = totalSampleCount,
                ChannelLength = (double)totalSampleCount / sampleRate,
                FrameResolution = (double)samplesPerPixel / sampleRate,
                Scales = scales,
                HeightScale = 1
            };
            MyWaveForm.sCachePath = cachePath;
            return waveForm;
        }

        private static bool Read(string jsonFilePath, out int channels, out int sampleRate, out int samplesPerPixel,
            out int bits, out int length, out JArray data)
        {
            channels = sampleRate = samplesPerPixel = bits = length = 0;
            data = null;
            if (string.IsNullOrEmpty(jsonFilePath) || !File.Exists(jsonFilePath))
            {
                return false;
            }
            if (JToken.Parse(File.ReadAllText(jsonFilePath)) is not JObject json)
            {
                return false;
            }
            data = json["data"] as JArray;
            channels = json.Value<int?>("channels") ?? 1;
            sampleRate = json.Value<int?>("sample_rate") ?? 0;
            samplesPerPixel = json.Value<int?>("samples_per_pixel") ?? 0;
            bits = json.Value<int?>("bits") ?? 16;
            length = json.Value<int?>("length") ?? (data == null ? 0 : data.Count / Math.Max(channels, 1) / 2);
            return data != null && channels > 0 && sampleRate > 0 && samplesPerPixel > 0 && (bits == 8 || bits == 16)
                   && length > 0 && data.Count >= length * channels * 2
                   && data.All(v => v.Type == JTokenType.Integer);
        }
    }
}
