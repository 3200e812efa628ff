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
        Generator
    }
}
