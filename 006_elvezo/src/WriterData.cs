/*
 * Holds the settings for one output job: source and output paths, sixteen per-stream values plus a
 * mix stream, audio format values, a byte range, solo and mute flags, and the tag item being
 * processed. Every stored value is set once through the single constructor, and the setters are
 * protected, so only this class or a subclass can change them afterwards. SaveFormat is the one
 * value that is not stored; it is read from the transfer options view model on each access.
 */
using elvezo;
using elvezo.Model;

namespace elvezo
{
    public class WriterData
    {
        public long RowID { get; protected set; }

        public string SourcePath { get; protected set; }
        public string OutputPath { get; protected set; }

        public int Stream0 { get; protected set; }
        public int Stream1 { get; protected set; }
        public int Stream2 { get; protected set; }
        public int Stream3 { get; protected set; }
        public int Stream4 { get; protected set; }
        public int Stream5 { get; protected set; }
        public int Stream6 { get; protected set; }
        public int Stream7 { get; protected set; }
        public int Stream8 { get; protected set; }
        public int Stream9 { get; protected set; }
        public int Stream10 { get; protected set; }
        public int Stream11 { get; protected set; }
        public int Stream12 { get; protected set; }
        public int Stream13 { get; protected set; }
        public int Stream14 { get; protected set; }
        public int Stream15 { get; protected set; }
        public int MixStream { get; protected set; }

        public int ChannelCount { get; protected set; }
        public int SampleRate { get; protected set; }
        public int Quality { get; protected set; }
        public int BitDepth { get; protected set; }

        public bool Downmix { get; protected set; }
        public bool IsReverse { get; protected set; }
        /// <summary>
        /// Because this reads the shared options instance on every get, two reads of the same
        /// object can return different formats if the user changes the option in between.
        /// </summary>
        public SaveFormat SaveFormat
        {
            get
            {
                // Any nonzero format index selects Flac, so 0 gives Wav while 1 or 2 both give
                // Flac.
                if (ViewModels.Options.TransferOptionViewModel.Instance.IdxFileFormat != 0)
                {
                    return SaveFormat.Flac;
                }
                else
                {
                    return SaveFormat.Wav;
                }
            }
        }
        public bool Overwrite { get; protected set; }

        public TagModel currentProcessedItem { get; protected set; }

        public long StartBytes { get; protected set; }
        public long EndBytes { get; protected set; }

        public int ISoloed { get; protected set; }

        public bool IsAnyChannelMuted { get; protected set; }
        public bool IsFilenameDuplicated { get; protected set; }

        public bool IsChanged { get; protected set; }

        /// <summary>
        /// The streams array must hold at least 16 elements, or indexing streams[15] throws; any
        /// elements past index 15 are ignored. StartBytes and EndBytes are stored as given, without
        /// a check that the start comes before the end.
        /// </summary>
        public WriterData(long id, string sourcePath, string outputPath, int[] streams, int mixStream,
            int channelCount, int sampleRate, int quality, bool downmix, int bitdepth, bool overwrite,
            TagModel item, long startBytes, long endBytes, int iSoloed, bool bIsAnyChannelMuted, bool bFileNameDuplicated, bool bChanged)
        {
            RowID = id;
            OutputPath = outputPath;
            SourcePath = sourcePath;

            // The mapping is positional: streams[0] becomes Stream0, and so on up to streams[15]
            // becoming Stream15.
            Stream0 = streams[0];
            Stream1 = streams[1];
            Stream2 = streams[2];
            Stream3 = streams[3];
            Stream4 = streams[4];
            Stream5 = streams[5];
            Stream6 = streams[6];
            Stream7 = streams[7];
            Stream8 = streams[8];
            Stream9 = streams[9];
            Stream10 = streams[10];
            Stream11 = streams[11];
            Stream12 = streams[12];
            Stream13 = streams[13];
            Stream14 = streams[14];
            Stream15 = streams[15];
            MixStream = mixStream;

            ChannelCount = channelCount;
            SampleRate = sampleRate;
            Quality = quality;
            Downmix = downmix;
            BitDepth = bitdepth;
            Overwrite = overwrite;

            currentProcessedItem = item;

            StartBytes = startBytes;
            EndBytes = endBytes;

            ISoloed = iSoloed;

            IsAnyChannelMuted = bIsAnyChannelMuted;
            IsFilenameDuplicated = bFileNameDuplicated;

            IsChanged = bChanged;
        }
    }
}
