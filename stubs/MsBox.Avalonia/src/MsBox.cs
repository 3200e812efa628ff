// Stand-in for MsBox.Avalonia (message boxes; served only for Avalonia 12). The app's files name its namespaces in
// `using` lines only and call none of its members: each namespace holds the one type that makes it exist.
namespace MsBox.Avalonia
{
    /// <summary>Shows message boxes; no caller shows one.</summary>
    public static class MessageBoxManager
    {
    }
}

namespace MsBox.Avalonia.Enums
{
    /// <summary>The button a message box was closed with.</summary>
    public enum ButtonResult
    {
        None
    }
}

namespace MsBox.Avalonia.ViewModels
{
    /// <summary>What a standard message box shows.</summary>
    public class MsBoxStandardViewModel
    {
    }
}
