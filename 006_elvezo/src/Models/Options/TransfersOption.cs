/*
 * Transfer format settings kept as list indexes and flags, plus an empty
 * TransfersOptionChangedMessage class with no members.
 */
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class TransfersOptionChangedMessage { }

    public class TransfersOption
    {
        public int  IdxFileFormat;
        public int  IdxTransferQuality;
        public int  IdxSampleRate        = 2;
        public int  IdxBitDepth          = 2;
        public bool IsForceReference;
        public bool IsCreateUniqueFilenames = true;
    }
}
