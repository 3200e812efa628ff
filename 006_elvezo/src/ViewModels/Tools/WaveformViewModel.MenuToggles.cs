/*
 * Menu click handlers copy each checked menu item's state into a matching view-model flag. Two
 * helpers serve zooming and file reads: one blanks the waveform and markers and shows a reading
 * notice, the other redraws the zoomed waveform.
 */
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using Un4seen.Bass;
using CommunityToolkit;
using System;
using System.Collections.Generic;
using System.Timers;
using System.Collections.Immutable;
using Timer = System.Timers.Timer;
using System.IO;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Interactivity;
using System.Threading;
using elvezo.ViewModels.Documents;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using Avalonia.Layout;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Services;
using elvezo.Models;
using elvezo.Chunks.Writers;
using elvezo.Tcp;
using ReactiveUI;
using Avalonia;
namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {

        /// <summary>
        /// Each handler assigns the item's current IsChecked rather than flipping the flag, so the
        /// flag always matches the menu item.
        /// </summary>
        private void OnDisableWaveformZoomClick(object s, RoutedEventArgs e) => IsDisableZoom = DisableWaveformZoom.IsChecked;

        private void OnHideMarkerClick(object s, RoutedEventArgs e) => IsHideMarkers = HideMarker.IsChecked;

        private void OnAutoWriteClick(object s, RoutedEventArgs e) => IsAutoWrite = AutoWrite.IsChecked;

        private void OnUseWaveformCachingClick(object s, RoutedEventArgs e) => IsUseCaching = UseWaveformCaching.IsChecked;

        private void OnAutoGainWaveformClick(object s, RoutedEventArgs e) => IsAutoGain = AutoGainWaveform.IsChecked;

        private void OnSkipSilenceMenuClick(object s, RoutedEventArgs e) => IsSkipSilenceEnabled = SkipSilenceMenu.IsChecked;



        /// <summary>
        /// Clears the drawn waveform and all markers before the file is read, then shows a reading
        /// notice.
        /// </summary>
        private void PrepareWaveformReading()
        {
            // Clearing comes before the notice is set, so the panel shows only the reading text.
            WaveformTimelineViewModel.Instance.ClearWaveForm.Invoke();
            MainWindowViewModel.Instance.ClearAllMarkers();
            WaveformInfo = "Reading File...";
            bShowWaveformInfo = true;
        }

        private void ShowWaveformTempWheel()
        {
            // This relies on _zoomStart, _zoomEnd, _frameStart, _frameEnd and bShowWaveTemp
            // already being set by the wheel handler, and it appends the new view to the zoom
            // list.
            makeWaveformTempWheel();
        }
    }
}
