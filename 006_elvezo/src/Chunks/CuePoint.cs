namespace elvezo.Chunks
{
    /// <summary>
    /// One 24-byte entry of a RIFF cue chunk. Callers edit a copy and store it back.
    /// </summary>
    public struct CuePoint
    {
        public int dwIdentifier;
        public int dwPosition;
        public string fccChunk;
        public int dwChunkStart;
        public int dwBlockStart;
        public int dwSampleOffset;
    }
}
