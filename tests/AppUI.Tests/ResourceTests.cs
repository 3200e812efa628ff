using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Model.Enum;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The resources the main layout looks up in the app's resources when it is built.</summary>
    public class ResourceTests
    {
        [AvaloniaFact]
        public void Waveform_drag_and_drop_bar_shows_only_at_the_place_the_option_names()
        {
            var (window, main) = MainLayoutTests.ShowMainView();
            var waveform = WaveformViewModel.Instance;
            var before = waveform.DragDropButtonPlace;
            try
            {
                // The bar's three places are bound through the converter the view looks up by key in the app's resources.
                foreach (var (place, name) in new[] { (DragDropButtonPlace.RIGHT, "btnDNDRight"), (DragDropButtonPlace.LEFT, "btnDNDLeft"), (DragDropButtonPlace.CENTER, "btnDND") })
                {
                    waveform.DragDropButtonPlace = place;
                    Dispatcher.UIThread.RunJobs();
                    AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                    var bars = main.GetVisualDescendants().OfType<Border>().Where(b => b.Name is "btnDND" or "btnDNDLeft" or "btnDNDRight").ToList();
                    Assert.Equal(3, bars.Count);
                    Assert.Equal(new[] { name }, bars.Where(b => b.IsVisible).Select(b => b.Name));
                }
            }
            finally
            {
                waveform.DragDropButtonPlace = before;
                window.Close();
                Dispatcher.UIThread.RunJobs();
            }
        }
    }
}
