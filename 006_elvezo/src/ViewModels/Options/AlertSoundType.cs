/*
 * Five alert sound categories, ordered from Info to Error and valued 0 to 4.
 */
namespace elvezo.ViewModels.Options
{
    public enum AlertSoundType
    {
        Info,
        Success,
        Question,
        Warning,
        Error
    }
}
