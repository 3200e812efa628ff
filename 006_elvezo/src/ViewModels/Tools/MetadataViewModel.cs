/*
 * Backs a dock tool panel that shows metadata tags for the sound selected in the main window, and
 * copies the selected tree item's text on Ctrl/Cmd+C. The view model calls the view-side work
 * through its Func properties but never assigns them here. On load, DisplayMetaChunks reads
 * MainWindowViewModel.Instance's selection, resets the tag tree and, for one local file, parses
 * its tags with ChunkParser. Key handling shares modifier and focus state through Utils.
 */
using elvezo.Chunks;
using Dock.Model.Mvvm.Controls;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using ReactiveUI;

namespace elvezo.ViewModels.Tools
{
    public class MetadataViewModel : Tool
    {
        /// <summary>
        /// Holds the most recently constructed instance, because each construction overwrites it.
        /// </summary>
        public static MetadataViewModel Instance;
        public Func<string[], int> AddTagsInTree { get; set; }
        public Func<bool, int> ResetTagsInTree { get; set; }
        public Func<UserControl> GetView { get; set; }
        public Func<string> GetSelectedItemText { get; set; }
        public Func<int> ShowNoChunkFoundTip { get; set; }
        public Func<string, int> SetTipLabel { get; set; }
        
        public System.Windows.Input.ICommand LoadedCommand { get; }
        public ReactiveCommand<KeyEventArgs, Unit> Window_KeyDown { get; }
        public MetadataViewModel()
        {
            Instance = this;
            LoadedCommand = ReactiveCommand.Create<Avalonia.Interactivity.RoutedEventArgs>(OnLoaded);
            Window_KeyDown = ReactiveCommand.Create<KeyEventArgs>(OnWindow_KeyDown);
        }
        private async void OnWindow_KeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl
             || e.Key == Key.LeftShift || e.Key == Key.RightShift || e.Key == Key.LWin || e.Key == Key.RWin)
            {
                // Modifier keys are recorded before the focus check, so Utils.LastSpecialKeyDown
                // still updates while Utils.HasFocus makes the rest of the handler return early.
                Utils.LastSpecialKeyDown = e.Key;
            }
            if (Utils.HasFocus)
                return;
            Utils.LastKeyDown = e.Key;
            // Process the key combination
            if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers) && e.Key == Key.C)
            {
                var topLevel = TopLevel.GetTopLevel(GetView.Invoke());
                var clipboard = topLevel?.Clipboard;
                // With no top level or clipboard, the copy is skipped and the event stays
                // unhandled.
                if (clipboard == null) return;

                string textFromClipboard = GetSelectedItemText.Invoke();
                await clipboard.SetTextAsync(textFromClipboard);
                // Prevent the event from bubbling up
                e.Handled = true;
            }
        }
        private void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            DisplayMetaChunks();
        }

        public void DisplayMetaChunks(bool isNewRecord = false)
        {            
            if (ResetTagsInTree == null)
                return;

            // Passes true only for a multiple selection. It passes false when exactly one record
            // is selected or none is.
            ResetTagsInTree.Invoke(MainWindowViewModel.Instance.isSingleSelected() == false
                    && MainWindowViewModel.Instance.isNoRecordSelected() == false);

            var currentSoundItem = MainWindowViewModel.Instance.SelectedSound;
            if (MainWindowViewModel.Instance.isSingleSelected())
            {
                // A path that starts with http in any letter case gets a tip label and then
                // returns, so no parsing runs and no no-chunk tip is shown.
                if (currentSoundItem.sFullPath.ToLower().StartsWith("http"))
                {
                    SetTipLabel.Invoke("CloudBased File");
                    return;
                }

                using (var chunkParser = new ChunkParser())
                {
                    if (currentSoundItem != null && File.Exists(currentSoundItem.sFullPath))
                    {
                        chunkParser.ReadAllTagsFromFile(currentSoundItem.sFullPath);
                    }
                }
                // Runs after every local single-selection pass, whether or not the file existed or
                // its tags were read.
                ShowNoChunkFoundTip.Invoke();
            }
        }
    }
}
