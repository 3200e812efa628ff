/*
 * Progress kinds, mixing jobs such as Importing with display styles such as Marquee; values run
 * from 0 in declaration order.
 */
namespace elvezo.Model.Enum
{
    public enum ProgressType
    {
        Importing,
        Transferring,
        Spotting,
        Building,
        Renaming,
        // Display styles and further jobs.
        Transfer,
        Error,
        Percentage,
        progressCopy,
        Indeterminate,
        DoSearch,
        MarqueeWithBar,
        Marquee,
        Infinite,
        Scanning,
        DOWNLOADING,
        Download,
        BuildAllWaveforms,
        Info,
        MarkType
    }
}
