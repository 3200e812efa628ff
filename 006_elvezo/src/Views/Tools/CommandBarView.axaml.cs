/*
 * Shows or hides the spot panel on the shared command bar view model whenever this control's width
 * changes, using a fixed width threshold of 280.
 */
using Avalonia.Controls;

namespace elvezo.Views.Tools;

public partial class CommandBarView : UserControl
{
    public CommandBarView()
    {
        InitializeComponent();
        SizeChanged += (s, e) =>
        {
            // Height-only resizes leave the flag unchanged.
            bool width = e.WidthChanged;
            if (width)
            {
                var wid = e.NewSize.Width;
                const double THRESHOLD = 280;

                // A width of 279.5 hides the panel, while exactly 280 shows it.
                if (wid < THRESHOLD)
                {
                    ViewModels.Tools.CommandBarViewModel.Instance.IsSpotVisiblePanel = false;
                }
                else
                {
                    ViewModels.Tools.CommandBarViewModel.Instance.IsSpotVisiblePanel = true;
                }
            }
        };
    }
}
