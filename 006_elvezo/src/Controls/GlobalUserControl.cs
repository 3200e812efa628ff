using Avalonia.Controls;

namespace elvezo.Views
{
    /// <summary>
    /// Base of the app's views. The views' own styles and names find it by this type; it is a UserControl that
    /// themes style as one.
    /// </summary>
    public class GlobalUserControl : UserControl
    {
        protected override System.Type StyleKeyOverride => typeof(UserControl);
    }
}
