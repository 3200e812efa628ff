/*
 * Panel kinds a details area can show, where some later members are alternate names sharing
 * another member's value.
 */
namespace elvezo.Model.Enum
{
    public enum DetailsPanelType
    {
        Details,
        Rename,
        Process,
        Marker,
        Metadata,
        ChunkUCS,
        BurnInMeta,
        ImportExportText,
        CreateLogForSupport,
        // Further panels.
        BurnIn,
        TextFile,
        TagText,
        ScheduleTagGenerate,
        AIGenerator,
        Generate,
        Status,
        Log,
        MeterPanel,
        Upload,
        // The same panels under the other names their callers give them.
        Generator = Generate,
        BurnInMetadata = BurnIn,
        Meter = MeterPanel,
        Markers = Marker,
        ImportExport = TextFile,
        CreateLog = CreateLogForSupport,
        ExtraDebug = CreateLogForSupport
    }
}
