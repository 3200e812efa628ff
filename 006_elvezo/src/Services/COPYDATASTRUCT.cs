/*
 * Two layouts of the same three-field record, one for each pointer size.
 */
using System.IO.MemoryMappedFiles;

namespace elvezo.Services
{
    internal struct COPYDATASTRUCT
    {
        public int dwData;
        public int cbData;
        public int lpData;
    }

    /// <summary>
    /// Widens dwData and lpData to 64 bits, while cbData stays 32-bit.
    /// </summary>
    internal struct COPYDATASTRUCT64
    {
        public long dwData;
        public int cbData;
        public long lpData;
    }

}
