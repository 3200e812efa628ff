namespace elvezo
{
    /// <summary>
    /// File format an export job writes.
    /// </summary>
    public enum SaveFormat
    {
        Wav,
        Flac
    }
}
