/*
 * Hides or shows the solo/mute buttons as the control's height changes, by setting a flag on the
 * shared QAPViewModel instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using elvezo.Theme.UI.Controls;

namespace elvezo.Views.Tools
{
    public partial class QAPView : UserControl
    {
        public QAPView()
        {
            InitializeComponent();

            this.SizeChanged += (s, e) =>
            {
                // Width-only resizes leave the flag unchanged.
                if (e.HeightChanged)
                {
                    // The comparison is strict: a height of 119 hides the buttons, while exactly
                    // 120 shows them.
                    if (e.NewSize.Height < 120)
                    {
                        // hide solo/mute buttons when vertical space is limited
                        elvezo.ViewModels.Tools.QAPViewModel.Instance.IsVisibleSoloMute = false;
                    }
                    else
                    {
                        elvezo.ViewModels.Tools.QAPViewModel.Instance.IsVisibleSoloMute = true;
                    }
                }
            };
        }
    }
}
