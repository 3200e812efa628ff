namespace elvezo.Model.Enum
{
    /// <summary>
    /// Selects which editor panel the details area shows.
    /// </summary>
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
        Generator,
        // Further panels.
        CreateLog,
        BurnIn,
        BurnInMetadata,
        TextFile,
        TagText,
        ScheduleTagGenerate,
        AIGenerator,
        Generate,
        Status,
        Log,
        ExtraDebug,
        MeterPanel,
        Meter,
        Markers,
        Upload,
        ImportExport
    }
}
