/*
 * Four enums, one per writer, each listing the same source kinds: WAVE, AIFF or ENCODED, with
 * UNKNOWN at -1 for a source that is not known.
 */
using System.Runtime.CompilerServices;
using elvezo.Chunks;

namespace elvezo.Chunks.Writers
{
    public enum AxmlTailWriterSource
    {
        UNKNOWN = -1,
        WAVE = 0,
        AIFF = 1,
        ENCODED = 2
    };

    public enum BextWriterSource
    {
        UNKNOWN = -1,
        WAVE = 0,
        AIFF = 1,
        ENCODED = 2
    };

    public enum CueTransferWriterSource
    {
        UNKNOWN = -1,
        WAVE = 0,
        AIFF = 1,
        ENCODED = 2
    };

    public enum ZeroTailWriterSource
    {
        UNKNOWN = -1,
        WAVE = 0,
        AIFF = 1,
        ENCODED = 2
    }
}
