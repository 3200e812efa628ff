namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// Which target app a spot goes to; the value is the app's index (dawIdx) in the target apps.
    /// </summary>
    public enum FormatSpotType
    {
        primary = 0,
        secondary = 1
    }
}
