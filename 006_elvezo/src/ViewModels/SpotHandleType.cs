namespace elvezo.ViewModels;

/// <summary>
/// Entries of the "Spot with Handles" list, in list order (TargetAppsOption.IdxSpotWithHandles).
/// </summary>
public enum SpotHandleType
{
    None,
    Msec500,
    Sec3,
    Sec5,
    Sec7,
    Sec10,
    Sec20,
    Sec30,
    Sec40,
    Sec60,
    Sec90,
    Sec120,
    Sec180
}
