using System;
using System.Collections.Generic;

namespace elvezo.Chunks
{
    /// <summary>
    /// RIFF "smpl" chunk: 36 bytes of sampler data followed by 24-byte loops.
    /// </summary>
    public class SMPLChunk : Chunk
    {
        public List<LoopPoint> LoopPoints = new List<LoopPoint>();

        public SMPLChunk(Chunk source) : base(source)
        {
            aligment = source.aligment;
        }

        /// <summary>
        /// Reads the loops; the count is at offset 28.
        /// </summary>
        public void Parse()
        {
            LoopPoints = new List<LoopPoint>();
            if (data == null || len < 36)
                return;
            int count = BitConverter.ToInt32(data, 28);
            for (int i = 0; i < count && 36 + i * 24 + 24 <= len; i++)
            {
                int p = 36 + i * 24;
                LoopPoints.Add(new LoopPoint
                {
                    dwIdentifier = BitConverter.ToInt32(data, p),
                    dwType = BitConverter.ToInt32(data, p + 4),
                    start = BitConverter.ToInt32(data, p + 8),
                    end = BitConverter.ToInt32(data, p + 12),
                    fraction = BitConverter.ToInt32(data, p + 16),
                    playCount = BitConverter.ToInt32(data, p + 20)
                });
            }
        }

        /// <summary>
        /// Moves the loops to a new sample rate and speed: the sample period becomes that of
        /// sampleRate and loop starts and ends are scaled by ratio * speedScale.
        /// </summary>
        public void Rebuild(int sampleRate, double ratio, double speedScale)
        {
            Parse();
            if (data == null || len < 36)
                return;
            if (sampleRate > 0)
                BitConverter.GetBytes((int)(1000000000.0 / sampleRate + 0.5)).CopyTo(data, 8);
            for (int i = 0; i < LoopPoints.Count; i++)
            {
                LoopPoint lp = LoopPoints[i];
                lp.start = Convert.ToInt32(ratio * speedScale * lp.start);
                lp.end = Convert.ToInt32(ratio * speedScale * lp.end);
                LoopPoints[i] = lp;
                int p = 36 + i * 24;
                BitConverter.GetBytes(lp.start).CopyTo(data, p + 8);
                BitConverter.GetBytes(lp.end).CopyTo(data, p + 12);
            }
        }
    }
}
