/*
 * Builds the waveform tool's right-click menu from scratch: command items with hotkeys, a
 * quick-options submenu of toggles, a spectral-overlay submenu, and a final link to the waveform
 * options page. Each toggle starts checked from its backing view-model property and writes its new
 * IsChecked state back to that property on Click. Menu and property therefore stay in step only
 * while changes go through the menu, because nothing here binds them. Several items are stored in
 * fields rather than locals, which makes them reachable outside this method. Hotkey strings are
 * read from KeyBindingService.Instance and parsed when the menu is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows.Input;
using Avalonia.Input;
using elvezo.Converters;
using elvezo.Model.Enum;
using elvezo.MenuBinding;
using elvezo.WPFSoundVisualizationLib;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Mvvm.Controls;

using FluentAvalonia.UI.Controls;


using TagLib;

using Tag = TagLib.Tag;

namespace elvezo.ViewModels.Tools {
    public partial class WaveformViewModel : Tool {
        /// <summary>
        /// Clearing first lets the method be called again to rebuild the menu without appending
        /// duplicates. The handlers attached to the old items go away with those discarded items.
        /// </summary>
        private void CreateContextMenu() {
            ContextMenu.Clear();
            // The gesture text is read from KeyBindingService at build time, so a changed binding
            // shows up here only after the next rebuild.
            var mnuRebuild = new MenuFlyoutItem() {
                Text = "Rebuild Waveform",
                Command = mnuRebuildWaveform_Click,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.F5)
            };
            ContextMenu.Add(mnuRebuild);

            var mnuBuildAllWaveform = new MenuFlyoutItem() {
                Text = "Build All Waveforms",
                Command = mnuBuildAllWaveform_Click
            };
            ContextMenu.Add(mnuBuildAllWaveform);

            ContextMenu.Add(new MenuFlyoutSeparator());
            // The null-forgiving operator assumes MainWindowViewModel.Instance already exists. If
            // it is null, the member access throws and the rest of the menu is never built.
            AddMarkerMenu = new MenuFlyoutItem() {
                Text = "Add Marker/Region",
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.M),
                Command = MainWindowViewModel.Instance!.AddMarkerCommand
            };
            ContextMenu.Add(AddMarkerMenu);

            ContextMenu.Add(new MenuFlyoutSeparator());
            var mnuSum2Mono = new MenuFlyoutItem() {
                Text = "Sum to Mono",
                Command = mnuSum2Mono_Click,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Shift_M)
            };
            ContextMenu.Add(mnuSum2Mono);

            ReverseFileMenu = new MenuFlyoutItem() {
                Text = "Reverse File",
                Command = mnuReverseFile_Click,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_R)
            };
            ContextMenu.Add(ReverseFileMenu);

            // IsVisible and IsEnabled are copied once from IsMnuEditVisible and
            // IsMnuTrimFileActive rather than bound. Later changes to those properties reach this
            // item only through the stored field or a rebuild.
            DelSelectedRegionMenu = new MenuFlyoutItem() {
                Text = "Delete Selected Region",
                Command = mnuDelSelectedRegion_Click,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Delete),
                IsVisible = IsMnuEditVisible,
                IsEnabled = IsMnuTrimFileActive
            };
            ContextMenu.Add(DelSelectedRegionMenu);

            TrimToSelectionMenu = new MenuFlyoutItem() {
                Text = "Trim to Selection",
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_Shift_T),
                Command = mnuTrimFileDestructively_Click,
                IsVisible = IsMnuEditVisible,
                IsEnabled = IsMnuTrimFileActive
            };
            ContextMenu.Add(TrimToSelectionMenu);
            // The label comes from TxtOverwriteBtn, not a fixed string. This item shares
            // SaveButtonsClick with Save File As, and the CommandParameter of 1 versus 2 is what
            // tells the command which save action was chosen.
            ExtraMenu = new MenuFlyoutItem() {
                Text = TxtOverwriteBtn,
                Command = SaveButtonsClick,
                CommandParameter = 1,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_S),
                IsEnabled = IsMnuOverwriteEditActive,
                IsVisible = IsMnuEditVisible
            };
            ContextMenu.Add(ExtraMenu);
            // Unlike ExtraMenu, IsEnabled is not set here, so this item stays enabled whenever it
            // is visible.
            SaveFileAsMenu = new MenuFlyoutItem() {
                Text = "Save File As...",
                Command = SaveButtonsClick,
                CommandParameter = 2,
                HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_Shift_S),
                IsVisible = IsMnuEditVisible,
            };
            ContextMenu.Add(SaveFileAsMenu);
            ContextMenu.Add(new MenuFlyoutSeparator());

            #region Options SubMenu
            // Items are gathered in a plain list and attached as ItemsSource only after every
            // toggle is created.
            var mnuWaveformOptions = new MenuFlyoutSubItem() { Text = "Quick WF Options" };
            var waveformOptions = new List<MenuFlyoutItemBase>();
            // StaysOpenOnClick keeps the flyout open so several options can be flipped in one
            // visit.
            DisableWaveformZoom = new ToggleMenuFlyoutItem() {
                Text = "Disable Waveform Zoom",
                StaysOpenOnClick = true,
                IsChecked = IsDisableZoom
            };
            // By the time Click runs, the item has already toggled itself, so the property
            // receives the new checked state.
            DisableWaveformZoom.Click += (s, e) => {
                IsDisableZoom = DisableWaveformZoom.IsChecked;
            };
            waveformOptions.Add(DisableWaveformZoom);

            HideMarker = new ToggleMenuFlyoutItem() {
                Text = "Hide Markers",
                StaysOpenOnClick = true,
                IsChecked = IsHideMarkers
            };
            HideMarker.Click += (s, e) => {
                IsHideMarkers = HideMarker.IsChecked;
            };
            waveformOptions.Add(HideMarker);
            AutoWrite = new ToggleMenuFlyoutItem() {
                Text = "Auto-Write Markers",
                StaysOpenOnClick = true,
                IsChecked = IsAutoWrite
            };
            AutoWrite.Click += (s, e) => {
                IsAutoWrite = AutoWrite.IsChecked;
            };
            waveformOptions.Add(AutoWrite);
            UseWaveformCaching = new ToggleMenuFlyoutItem() {
                Text = "Use Waveform Caching",
                StaysOpenOnClick = true,
                IsChecked = IsUseCaching
            };
            UseWaveformCaching.Click += (s, e) => {
                IsUseCaching = UseWaveformCaching.IsChecked;
            };
            waveformOptions.Add(UseWaveformCaching);
            AutoGainWaveform = new ToggleMenuFlyoutItem() {
                Text = "Auto Gain Waveform",
                StaysOpenOnClick = true,
                IsChecked = IsAutoGain
            };
            AutoGainWaveform.Click += (s, e) => {
                IsAutoGain = AutoGainWaveform.IsChecked;
            };
            waveformOptions.Add(AutoGainWaveform); 
            // The >= test relies on the enum's ordering, so Premium and any higher tier see this
            // item. For lower tiers the item is still built and added, only hidden.
            SkipSilenceMenu = new ToggleMenuFlyoutItem() {
                Text = "Skip Silence",
                StaysOpenOnClick = true,
                IsVisible = MainWindowViewModel.Instance.Version >= VersionControl.Premium, //Premium+ only
                IsChecked = IsSkipSilenceEnabled
            };
            SkipSilenceMenu.Click += (s, e) => {
                IsSkipSilenceEnabled = SkipSilenceMenu.IsChecked;
            };
            waveformOptions.Add(SkipSilenceMenu);

            mnuWaveformOptions.ItemsSource = waveformOptions;
            ContextMenu.Add(mnuWaveformOptions);
            #endregion

            #region Spectral Overlays
            // The overlay toggles follow the same read-on-build, write-on-Click pattern as the
            // quick options above.
            var mnuSpectral = new MenuFlyoutSubItem() { Text = "Spectral Overlays" };
            var spectralOptions = new List<MenuFlyoutItemBase>();

            var mnuSpectrogram = new ToggleMenuFlyoutItem() {
                Text = "Spectrogram View",
                StaysOpenOnClick = true,
                IsChecked = ShowSpectrogram
            };
            mnuSpectrogram.Click += (s, e) => { ShowSpectrogram = mnuSpectrogram.IsChecked; };
            spectralOptions.Add(mnuSpectrogram);

            // The opacity submenu is created before the FFT toggle because the toggle's Click
            // handler captures it. While real-time FFT is off, the submenu is dimmed to half
            // opacity and disabled.
            var mnuFFTOpacity = new MenuFlyoutSubItem {
                Text = "FFT Opacity", Opacity = ShowRealtimeFFT ? 1 : .5,
                IsEnabled = ShowRealtimeFFT
            };
            var mnuRealtimeFFT = new ToggleMenuFlyoutItem() {
                Text = "Real-Time FFT Bars",
                StaysOpenOnClick = true,
                IsChecked = ShowRealtimeFFT
            };
            // Updating the submenu's opacity and enablement here keeps it in step with the FFT
            // toggle without a rebuild.
            mnuRealtimeFFT.Click += (s, e) => {
                ShowRealtimeFFT = mnuRealtimeFFT.IsChecked;
                mnuFFTOpacity.Opacity = ShowRealtimeFFT ? 1 : .5;
                mnuFFTOpacity.IsEnabled = ShowRealtimeFFT;
            };
            spectralOptions.Add(mnuRealtimeFFT);
            // The three radio items share one GroupName, so checking one unchecks the others.
            // Their initial check depends on an exact match with 50, 100 or 150. For example, a
            // RealtimeFFTOpacity of 75 leaves none of the three checked until one is clicked.
            var mnuFFTOpacityLow = new RadioMenuFlyoutItem() {
                Text = "Low",
                GroupName = "FFTOpacity",
                IsChecked = RealtimeFFTOpacity == 50
            };
            mnuFFTOpacityLow.Click += (s, e) => { RealtimeFFTOpacity = 50; };
            var mnuFFTOpacityMed = new RadioMenuFlyoutItem() {
                Text = "Medium",
                GroupName = "FFTOpacity",
                IsChecked = RealtimeFFTOpacity == 100
            };
            mnuFFTOpacityMed.Click += (s, e) => { RealtimeFFTOpacity = 100; };
            var mnuFFTOpacityHigh = new RadioMenuFlyoutItem() {
                Text = "High",
                GroupName = "FFTOpacity",
                IsChecked = RealtimeFFTOpacity == 150
            };
            mnuFFTOpacityHigh.Click += (s, e) => { RealtimeFFTOpacity = 150; };
            // This submenu is filled through Items, while the other two submenus receive a list
            // through ItemsSource.
            mnuFFTOpacity.Items.Add(mnuFFTOpacityLow);
            mnuFFTOpacity.Items.Add(mnuFFTOpacityMed);
            mnuFFTOpacity.Items.Add(mnuFFTOpacityHigh);
            spectralOptions.Add(mnuFFTOpacity);

            spectralOptions.Add(new MenuFlyoutSeparator());

            var mnuCentroid = new ToggleMenuFlyoutItem() {
                Text = "Spectral Centroid",
                StaysOpenOnClick = true,
                IsChecked = ShowCentroid
            };
            mnuCentroid.Click += (s, e) => { ShowCentroid = mnuCentroid.IsChecked; };
            spectralOptions.Add(mnuCentroid);

            var mnuBands = new ToggleMenuFlyoutItem() {
                Text = "Energy Bands",
                StaysOpenOnClick = true,
                IsChecked = ShowBands
            };
            mnuBands.Click += (s, e) => { ShowBands = mnuBands.IsChecked; };
            spectralOptions.Add(mnuBands);

            var mnuOnsets = new ToggleMenuFlyoutItem() {
                Text = "Onset Detection",
                StaysOpenOnClick = true,
                IsChecked = ShowOnsets
            };
            mnuOnsets.Click += (s, e) => { ShowOnsets = mnuOnsets.IsChecked; };
            spectralOptions.Add(mnuOnsets);

            var mnuPeakFreq = new ToggleMenuFlyoutItem() {
                Text = "Peak Frequency",
                StaysOpenOnClick = true,
                IsChecked = ShowPeakFreq
            };
            mnuPeakFreq.Click += (s, e) => { ShowPeakFreq = mnuPeakFreq.IsChecked; };
            spectralOptions.Add(mnuPeakFreq);

            var mnuCrest = new ToggleMenuFlyoutItem() {
                Text = "Crest Factor",
                StaysOpenOnClick = true,
                IsChecked = ShowCrest
            };
            mnuCrest.Click += (s, e) => { ShowCrest = mnuCrest.IsChecked; };
            spectralOptions.Add(mnuCrest);

            var mnuLoudness = new ToggleMenuFlyoutItem() {
                Text = "Loudness (LUFS)",
                StaysOpenOnClick = true,
                IsChecked = ShowLoudness
            };
            mnuLoudness.Click += (s, e) => { ShowLoudness = mnuLoudness.IsChecked; };
            spectralOptions.Add(mnuLoudness);

            var mnuFlatness = new ToggleMenuFlyoutItem() {
                Text = "Spectral Flatness",
                StaysOpenOnClick = true,
                IsChecked = ShowFlatness
            };
            mnuFlatness.Click += (s, e) => { ShowFlatness = mnuFlatness.IsChecked; };
            spectralOptions.Add(mnuFlatness);

            var mnuRolloff = new ToggleMenuFlyoutItem() {
                Text = "Spectral Rolloff",
                StaysOpenOnClick = true,
                IsChecked = ShowRolloff
            };
            mnuRolloff.Click += (s, e) => { ShowRolloff = mnuRolloff.IsChecked; };
            spectralOptions.Add(mnuRolloff);

            var mnuZCR = new ToggleMenuFlyoutItem() {
                Text = "Zero Crossing Rate",
                StaysOpenOnClick = true,
                IsChecked = ShowZCR
            };
            mnuZCR.Click += (s, e) => { ShowZCR = mnuZCR.IsChecked; };
            spectralOptions.Add(mnuZCR);

            spectralOptions.Add(new MenuFlyoutSeparator());
            var mnuClearAll = new MenuFlyoutItem() { Text = "Clear All Overlays" };
            // Properties and menu checks are both reset because the toggles were only initialised
            // from the properties, not bound to them. Clearing just the properties would leave
            // stale checkmarks.
            mnuClearAll.Click += (s, e) => {
                // A chained assignment sets every overlay flag, including the spectrogram and
                // real-time FFT, to false in one statement.
                ShowCentroid = ShowBands = ShowOnsets = ShowPeakFreq = ShowCrest = ShowLoudness = ShowFlatness =
                    ShowRolloff = ShowZCR = ShowSpectrogram = ShowRealtimeFFT = false;
                mnuRealtimeFFT.IsChecked = mnuCentroid.IsChecked = mnuBands.IsChecked = mnuOnsets.IsChecked =
                    mnuPeakFreq.IsChecked = mnuCrest.IsChecked = mnuLoudness.IsChecked = mnuFlatness.IsChecked =
                        mnuRolloff.IsChecked = mnuZCR.IsChecked = mnuSpectrogram.IsChecked = false;
                // With real-time FFT now off, the opacity submenu is dimmed and disabled exactly
                // as the FFT toggle's own handler would do.
                mnuFFTOpacity.Opacity = .5;
                mnuFFTOpacity.IsEnabled = false;
                // Cached analysis is cleared before the repaint so the canvas redraws without any
                // overlay data. The null-conditional calls skip the repaint when no timeline or
                // canvas exists.
                ClearSpectralAnalysis();
                WaveformTimeline.Instance?.waveformCanvas?.InvalidateVisual();
            };
            spectralOptions.Add(mnuClearAll);

            mnuSpectral.ItemsSource = spectralOptions;
            // Only tiers above Free get the spectral submenu. For Free, all its items are still
            // constructed but never attached to the menu.
            if (MainWindowViewModel.Instance.Version > VersionControl.Free)
                ContextMenu.Add(mnuSpectral);
            #endregion

            // The icon is loaded through the converter with null arguments for the rest. The as
            // cast yields null if the result is not an IImage, which leaves the item without an
            // icon rather than throwing.
            var hbmp = new StringToImageSourceConverter().Convert("/Assets/BHOptions.svg", null, null, null) as Avalonia.Media.IImage;
            var iconSource = new ImageIconSource() { Source = hbmp };
            var mnuFileOpts = new MenuFlyoutItem() {
                Text = "Waveform Options",
                Command = GoToWaveformOptionsCommand,
                IconSource = iconSource
            };
            // This options entry is always added last, so it sits at the bottom of the menu after
            // any tier-dependent submenu.
            ContextMenu.Add(mnuFileOpts);

        }
    }
}
