namespace elvezo.ViewModels;

/// <summary>
/// Values of the transfer options' IdxFileFormat (0 writes WAV, 1 writes FLAC).
/// </summary>
public enum TransferFileFormat
{
    WAV,
    FLAC
}
