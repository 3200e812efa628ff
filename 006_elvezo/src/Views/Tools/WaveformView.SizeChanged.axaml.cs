/*
 * Keeps a 60-wide centre drag-and-drop area on the view model centred whenever the waveform grid
 * is resized, but only while mrkInYellowVisible is false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.ViewModels.Tools;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media;
using Avalonia.Threading;

namespace elvezo.Views.Tools
{
    public partial class WaveformView : UserControl
    {
        private static readonly Avalonia.Point s_InvalidPoint = new(double.NegativeInfinity, double.NegativeInfinity);
        private void grdWaveform_SizeChanged(object s, SizeChangedEventArgs e)
        {
            var vm = DataContext as WaveformViewModel;

            if (!vm.mrkInYellowVisible)
            {
                vm.CenterDnDWidth = 60;
                vm.CenterDnDMaxWidth = e.NewSize.Width;
                // Half the grid width minus half of 60 centres the area, so a 400-wide grid gives
                // a left margin of 170 and the area spans 170 to 230.
                var x = (e.NewSize.Width / 2) - 30;
                vm.CenterDnDMargin = new Thickness(x, 0, 0, 2);
                vm.CenterDnDMarginOver = new Thickness(0, 0, 0, 2);
            }
        }
    }
}
