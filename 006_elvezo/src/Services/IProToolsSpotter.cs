namespace elvezo.Services
{
    /// <summary>
    /// At 960,000 ticks per second, one millisecond is 960 ticks and 1.5 seconds is 1,440,000
    /// ticks.
    /// </summary>
    public interface IProToolsSpotter
    {
        /// <summary>
        /// Spot a file in Pro Tools using an offset from sync point (with sub-millisecond precision)
        /// </summary>
        /// <param name="trackOffset">Track (1-based) to spot to</param>
        /// <param name="syncOffset">Tick offset from sync point in Pro Tools ticks (960,000 per second)</param>
        /// <param name="stream">Track (Stream) (1-based) to spot to </param>
        /// <param name="desc">Edit Group Description</param>
        /// <param name="channel">Mono Media Track (1-based) to spot to</param>
        bool Spot(short trackOffset, long syncOffset, short stream, string desc, int channel);
    }
}
