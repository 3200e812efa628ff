/*
 * Shows metadata chunks for the selected record in a docked tool and copies the selected tree
 * item's text on Ctrl/Cmd+C. The view supplies delegates for tree, tip and clipboard work, and the
 * view model calls them instead of touching controls directly. Loading the view runs
 * DisplayMetaChunks, which resets the tree and then parses the file only when exactly one local
 * record is selected. Key handling records modifier keys in shared Utils state before it decides
 * whether to copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Input;
using Avalonia.Controls;
using elvezo.Model;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using Image = Avalonia.Controls.Image;
using System.Reactive;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Input.Platform;
using System.Windows;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Path = System.IO.Path;
using Avalonia.Svg.Skia;
using Application = Avalonia.Application;
using elvezo.Chunks;
using Avalonia.Threading;
using Button = Avalonia.Controls.Button;
using Color = System.Drawing.Color;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Dock.Model.Mvvm.Core;

namespace elvezo.ViewModels.Tools
{
    public class MetadataViewModel:Tool
    {
        /// <summary>
        /// Set in the constructor, so it always refers to the most recently constructed instance.
        /// </summary>
        public static MetadataViewModel Instance;
        /// <summary>
        /// These delegates are null until the view assigns them, and they must be set before a
        /// single record is displayed.
        /// </summary>
        public Func<string[], int> AddTagsInTree {get;set;}
        public Func<bool, int> ResetTagsInTree {get;set;}
        public Func<UserControl> GetView {get;set;}
        public Func<string> GetSelectedItemText {get;set;}
        public Func<int> ShowNoChunkFoundTip {get;set;}
        public Func<string, int> SetTipLabel { get;set;}
        public ICommand LoadedCommand { get; }
        public MetadataViewModel()
        {
            Instance = this;
            LoadedCommand = ReactiveCommand.Create<RoutedEventArgs>(OnLoaded);
            
            Window_KeyDown = ReactiveCommand.Create<KeyEventArgs>(OnWindow_KeyDown);
        }
        
        public ReactiveCommand<KeyEventArgs, Unit>Window_KeyDown { get; }
        
        /// <summary>
        /// This is async void so the command can invoke it; Handled is set only after the clipboard
        /// write finishes.
        /// </summary>
        private async void OnWindow_KeyDown(KeyEventArgs e)
        {             
            // Modifier and Windows keys are stored before the focus check, so they are recorded
            // even while Utils.HasFocus is true.
            if (e.Key == Key.LeftAlt ||e.Key == Key.RightAlt||e.Key == Key.LeftCtrl ||e.Key == Key.RightCtrl||e.Key == Key.LeftShift ||e.Key == Key.RightShift||e.Key == Key.LWin ||e.Key == Key.RWin)
            {
                Utils.LastSpecialKeyDown = e.Key;
            }
            
            // When HasFocus is true, LastKeyDown is left unchanged and no copy happens.
            if(Utils.HasFocus) return;
            
            Utils.LastKeyDown = e.Key;

            if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers) && e.Key == Key.C)
            {
                // If the view is not attached to a window, topLevel is null and nothing is copied.
                var topLevel = TopLevel.GetTopLevel(GetView.Invoke());

                var clipboard = topLevel?.Clipboard;
                

                if (clipboard != null)
                {
                    var data = GetSelectedItemText.Invoke();
                   

                    await clipboard.SetTextAsync(data);
                    e.Handled = true;
                }
            }
            
            
           
        }

        private void OnLoaded(RoutedEventArgs e)
        {
            DisplayMetaChunks();
        }

        public void DisplayMetaChunks(bool isNewRecord=false)
        {
            MetadataViewModel activeMetadata = null;
            if (elvezoFactory.Instance.DetailsDock != null)
            {
                activeMetadata= elvezoFactory.Instance.DetailsDock.ActiveDockable as MetadataViewModel;
            }

            
            // Returns early if the view has not wired its delegates yet.
            if (ResetTagsInTree == null) return;
            // True only for a multi-selection: with 3 records selected it is true, and with 1 or 0
            // it is false.
            var isEnable =!MainWindowViewModel.Instance.isSingleSelected() &&
                          !MainWindowViewModel.Instance.isNoRecordSelected();
            ResetTagsInTree.Invoke(isEnable);
            var soundViewModel = MainWindowViewModel.Instance.GetFileInfo();
            
            if (MainWindowViewModel.Instance.isSingleSelected())
            {
              
                // Paths starting with "http", in any letter case, only set the tip label and are
                // never parsed.
                if(soundViewModel.sFullPath.ToLower().StartsWith("http"))
                {
                    SetTipLabel.Invoke("CloudBased File");
                    return;
                }
                // The parser is disposed after reading, and a missing file is simply not read.
                using (ChunkParser chunkParser = new ChunkParser())
                {
                    if (soundViewModel != null && File.Exists(soundViewModel.sFullPath))
                    { 
                        chunkParser.ReadAllTagsFromFile(soundViewModel.sFullPath);
                    }
                }
                // Runs after every local single-record attempt, including when the file was not
                // found.
                ShowNoChunkFoundTip.Invoke();
            }
            
            
        }
        
    }
}
