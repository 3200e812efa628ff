using elvezo.Services;

namespace elvezo.ViewModels;

/// <summary>
/// Short form for the app's localized strings (Assets/Strings), as the transfer code calls it.
/// </summary>
public static class Loc
{
    public static string Get(string key) => LocalizationService.Instance.GetString(key);
}
