/*
 * Represents one file row inside a collection folder in the node tree, carrying audio metadata
 * fields and commands to remove the row, reveal the file on disk, or mark it. Setting either
 * border visibility flag looks up a theme colour so the view can draw a drop-indicator line above
 * or below the row. RenameFiles maps FullPath through an old-to-new lookup and copies the new path
 * and title into the backing FileCollection model. Removal goes through the owning
 * CollectionFolderItem, which updates its state and saves. Revealing the file pauses playback,
 * turns away encrypted or web paths, and opens the folder on a background scheduler.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.Theme.Styling;
using elvezo.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Windows.Input;

using Avalonia.Media;

using Path = System.IO.Path;

namespace elvezo.Models.NodeTree
{
    public class CollectionFileItem :
        ChildItemBase,
        IFileItem
    {


        public double Length;

        public long Channels;
        public string Desc;
        public string Cat;
        public string SubCat;

        public int Sample;
        public int Bit;
        public string Comments;

        public long Sync;

        public int IsSplit;
        public int IsCloudPacks;
        public int IsStrata;
        public string SoundId;
        public string PSELibId;

        /// <summary>
        /// RenameFiles writes renamed paths and titles back into this record. It may be null, and
        /// then only the item itself changes.
        /// </summary>
        public FileCollection Model;
        public SoundViewModel SVM;



        bool _IsVisibleBottomBorder;
        /// <summary>
        /// ShowBottomDropLine runs on every assignment, even when RaiseAndSetIfChanged finds the
        /// value unchanged, so the brush is looked up in the theme again each time.
        /// </summary>
        public bool IsVisibleBottomBorder
        {
            get
            {
                return _IsVisibleBottomBorder;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleBottomBorder, value);
                ShowBottomDropLine(value);
            }
        }

        bool _IsVisibleTopBorder;
        public bool IsVisibleTopBorder
        {
            get
            {
                return _IsVisibleTopBorder;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleTopBorder, value);
                ShowTopDropLine(value);
            }
        }

        SolidColorBrush _TopDropLineBrush;
        public SolidColorBrush TopDropLineBrush
        {
            get
            {
                return _TopDropLineBrush;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _TopDropLineBrush, value);
            }
        }

        SolidColorBrush _BottomDropLineBrush;
        public SolidColorBrush BottomDropLineBrush
        {
            get
            {
                return _BottomDropLineBrush;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _BottomDropLineBrush, value);
            }
        }


        /// <summary>
        /// A shown line uses the theme's accent colour and a hidden one the tertiary background
        /// fill, so it blends into the row. The resource may be stored as a brush or as a raw
        /// Color, and a Color is wrapped in a new brush. If the key is missing or holds some other
        /// type, brush stays null and the previous TopDropLineBrush is kept.
        /// </summary>
        private void ShowTopDropLine(bool isShow)
        {
            SolidColorBrush brush = null;
            if (isShow)
            {
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out var value))
                {
                    if (value is SolidColorBrush solidBrush)
                    {
                        brush = solidBrush;
                    }
                    else if (value is Avalonia.Media.Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var value))
                {
                    if (value is SolidColorBrush solidBrush)
                    {
                        brush = solidBrush;
                    }
                    else if (value is Avalonia.Media.Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }

            if (brush != null)
            {
                TopDropLineBrush = brush;
            }
        }
        /// <summary>
        /// Same lookup and fallback as ShowTopDropLine, applied to BottomDropLineBrush.
        /// </summary>
        private void ShowBottomDropLine(bool isShow)
        {
            SolidColorBrush brush = null;
            if (isShow)
            {
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out var value))
                {
                    if (value is SolidColorBrush solidBrush)
                    {
                        brush = solidBrush;
                    }
                    else if (value is Avalonia.Media.Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var value))
                {
                    if (value is SolidColorBrush solidBrush)
                    {
                        brush = solidBrush;
                    }
                    else if (value is Avalonia.Media.Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }

            if (brush != null)
            {
                BottomDropLineBrush = brush;
            }
        }

        public string ShowSourceFileText { get {
                if (Helper.Utils.IsMacOS())
                    return "Show in Finder (O)";
                else
                    return "Show in Explorer (O)"; }
        }

        public ICommand RemoveCommand { get; }
        public ICommand ShowSourceFileCommand { get; }
        public ICommand MarkAsUnTransferedCommand { get; }
        /// <summary>
        /// Starts empty, so RenameFiles matches nothing for this item until a path is assigned.
        /// </summary>
        public string FullPath = "";



        public CollectionFileItem()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            ShowSourceFileCommand = ReactiveCommand.Create(OnShowSourceFile);
            MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkUnTranfered);
        }

        /// <summary>
        /// Acts only when the current FullPath is a key in the lookup. For example, FullPath
        /// "a/x.wav" with the entry "a/x.wav" → "b/y.wav" gives FullPath "b/y.wav" and Title
        /// "y.wav". Paths that are not keys are left as they are.
        /// </summary>
        public void RenameFiles(Dictionary<string, string> oldNewFiles)
        {
            if (oldNewFiles.ContainsKey(FullPath))
            {
                FullPath = oldNewFiles[FullPath];

                // file name = title
                Title = Path.GetFileName(FullPath);

                // save data to model
                if (Model != null)
                {
                    Model.FullPath = FullPath;
                    Model.Title = Title;
                }
            }
        }


        void OnShowSourceFile()
        {
            OpenFolder();
        }


        /// <summary>
        /// Only sets IsShowHide to true. Nothing here sets it back to false.
        /// </summary>
        void OnMarkUnTranfered()
        {
            IsShowHide = true;
        }

        /// <summary>
        /// Does nothing when Owner is not a CollectionFolderItem. Removing the last child sets
        /// IsEnabledText to false, and Save runs after the child list has changed, so the removal
        /// is what gets saved.
        /// </summary>
        void OnRemove()
        {
            if (Owner is CollectionFolderItem folder)
            {
                folder.Children.Remove(this);

                folder.IsEnabledText = folder.Children.Count > 0;

                folder.Save();
            }

        }

        /// <summary>
        /// The stored FullPath is resolved through substPath first, so every check below and the
        /// open itself use the resolved path. Playback is paused before the checks, so it stops
        /// even when the path is turned away.
        /// </summary>
        public void OpenFolder()
        {
            var fullpath_with_root = MainWindowViewModel.Instance.substPath(FullPath);

            // STOP PLAY
            MainWindowViewModel.Instance.soundPlayer.Pause();

            // is url (HTTP) file
            if (Helper.Encryption.IsEncrypt(fullpath_with_root) || fullpath_with_root.StartsWith("http"))
            {
                Utils.SetMark("This is HTTP file!", true, false);
                return;
            }

            // Checks if the path exists
            var dir = Path.GetDirectoryName(fullpath_with_root);

            // Only the containing directory is checked, not the file itself. A root path with no
            // parent gives a null directory, which Directory.Exists reports as false. In that case
            // the warning is shown instead.
            if (Directory.Exists(dir))
            {
                // The open call is queued on the task pool rather than run inline, so the command
                // returns without waiting for the folder to open.
                System.Reactive.Concurrency.Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    elvezo.Helper.Utils.OpenFolder(fullpath_with_root);
                });
            }
            else
            {
                Utils.ShowInfoMessage(Helper.LogEventType.Warning, "Can't find \""+dir+"\" folder");
            }
        }

    }
}
