/*
 * Represents one file entry inside a collection folder in the tree, carrying its metadata fields
 * and an optional FileCollection model. Two border flags control drop-line brushes: turning a flag
 * on uses the theme accent color, and turning it off uses a tertiary background color. Its
 * commands remove the item from its owning folder and save the folder, open the file's location in
 * the system file browser, or set IsShowHide. RenameFiles keeps FullPath, Title and the model
 * aligned after a batch rename.
 */
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CollectionFolderItem = elvezo.Models.NodeTree.CollectionFolderItem;

namespace elvezo.Models.PeekTree;
public class CollectionFileItem : ChildItemBase, IFileItem
{
    private bool _IsVisibleBottomBorder;
    private bool _IsVisibleTopBorder;
    private SolidColorBrush _TopDropLineBrush;
    private SolidColorBrush _BottomDropLineBrush;

    /// <summary>
    /// These are plain fields rather than notifying properties, so changing them is not reported to
    /// bindings.
    /// </summary>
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
    public FileCollection Model;

    /// <summary>
    /// Setting either border flag also recolors its line, even when the value is unchanged.
    /// </summary>
    public bool IsVisibleBottomBorder
    {
        get => _IsVisibleBottomBorder;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleBottomBorder, value);
            ShowBottomDropLine(value);
        }
    }

    public bool IsVisibleTopBorder
    {
        get => _IsVisibleTopBorder;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleTopBorder, value);
            ShowTopDropLine(value);
        }
    }

    public SolidColorBrush TopDropLineBrush
    {
        get => _TopDropLineBrush;
        set
        {
            this.RaiseAndSetIfChanged(ref _TopDropLineBrush, value);
        }
    }

    public SolidColorBrush BottomDropLineBrush
    {
        get => _BottomDropLineBrush;
        set
        {
            this.RaiseAndSetIfChanged(ref _BottomDropLineBrush, value);
        }

    }


    /// <summary>
    /// FullPath is the key matched in RenameFiles and the path opened by OpenFolder. As a plain
    /// field, changing it does not notify bindings.
    /// </summary>
    public string FullPath = "";

    /// <summary>
    /// The menu label uses the platform's file browser name.
    /// </summary>
    public string ShowSourceFileText
    {
        get{
            if (Utils.IsMacOS())
            {
                return "Show in Finder (O)";
            }

            return "Show in Explorer (O)";
        }
    }
    public ICommand RemoveCommand { get; }
    public ICommand ShowSourceFileCommand { get; }
    public ICommand MarkAsUnTransferedCommand { get; }


    public CollectionFileItem() : base()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        ShowSourceFileCommand = ReactiveCommand.Create(OnShowSourceFile);
        MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkUnTranfered);
    }

    /// <summary>
    /// Looks up the current FullPath in the old-to-new map using the dictionary's comparer. For
    /// example, {"/a/x.wav": "/b/y.wav"} moves the item to /b/y.wav with Title "y.wav". Paths not
    /// in the map are left unchanged, and Model is updated only when present.
    /// </summary>
    public void RenameFiles(Dictionary<string, string> oldNewFiles)
    {
        if (oldNewFiles.ContainsKey(FullPath))
        {
            FullPath = oldNewFiles[FullPath];
            Title = Path.GetFileName(FullPath);

            if (Model != null)
            {
                Model.FullPath = FullPath;
                Model.Title = Title;
            }
        }
    }

    /// <summary>
    /// The theme resource may be a brush or a color; a color is wrapped in a new brush with opacity
    /// 1. If the key is missing or holds another type, the current brush is kept.
    /// </summary>
    private void ShowTopDropLine(bool isShow)
    {
        SolidColorBrush? setBrush = null;
        if (isShow)
        {
            if (elvezo.Theme.Styling.elvezoTheme.Instance.TryGetValue("SystemAccentColor", out var brush))
            {
                if (brush is SolidColorBrush solidBrush)
                {
                    setBrush = solidBrush;
                }
                else if(brush is Color color)
                {
                    setBrush = new SolidColorBrush(color, 1);
                }
            }
        }
        else
        {
            if (elvezo.Theme.Styling.elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var brush))
            {
                if (brush is SolidColorBrush solidBrush)
                {
                    setBrush = solidBrush;
                }
                else if (brush is Color color)
                {
                    setBrush = new SolidColorBrush(color, 1);
                }
            }
        }

        if (setBrush != null)
        {
            TopDropLineBrush = setBrush;
        }
    }
    /// <summary>
    /// Uses the same lookup as the top line, applied to the bottom brush.
    /// </summary>
    private void ShowBottomDropLine(bool isShow)
    {
        SolidColorBrush? setBrush = null;
        if (isShow)
        {
            if (elvezo.Theme.Styling.elvezoTheme.Instance.TryGetValue("SystemAccentColor", out var brush))
            {
                if (brush is SolidColorBrush solidBrush)
                {
                    setBrush = solidBrush;
                }
                else if (brush is Color color)
                {
                    setBrush = new SolidColorBrush(color, 1);
                }
            }
        }
        else
        {
            if (elvezo.Theme.Styling.elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var brush))
            {
                if (brush is SolidColorBrush solidBrush)
                {
                    setBrush = solidBrush;
                }
                else if (brush is Color color)
                {
                    setBrush = new SolidColorBrush(color, 1);
                }
            }
        }

        if (setBrush != null)
        {
            BottomDropLineBrush = setBrush;
        }
    }

    private void OnShowSourceFile()
    {
        OpenFolder();
    }

    /// <summary>
    /// This only sets IsShowHide to true; nothing in this class clears it.
    /// </summary>
    private void OnMarkUnTranfered()
    {
        IsShowHide = true;
    }

    /// <summary>
    /// Acts only when Owner is a collection folder; otherwise nothing happens. After removal, the
    /// folder's text stays enabled only if children remain, and the folder is saved.
    /// </summary>
    private void OnRemove()
    {
        var folder = Owner as CollectionFolderItem;
        if (folder != null) {
            folder.Children.Remove(this);
            folder.IsEnabledText = folder.Children.Count > 0;
            folder.Save();
        }
    }

    /// <summary>
    /// The path first goes through substPath. Encrypted paths and any path starting with http are
    /// not opened; a mark is set instead.
    /// </summary>
    public void OpenFolder()
    {
        string path = MainWindowViewModel.Instance.substPath(FullPath);

        MainWindowViewModel.Instance.soundPlayer.Pause();

        if ( elvezo.Helper.Encryption.IsEncrypt(path) || path.StartsWith("http"))
        {
            Utils.SetMark("This is HTTP file!");
            return;
        }

        // Only the directory's existence is checked, not the file's. The open itself runs on the
        // task pool rather than the UI thread.
        string dir = Path.GetDirectoryName(path);
        if (Directory.Exists(dir))
        {
            RxApp.TaskpoolScheduler.Schedule(() => {
                Utils.OpenFolder(path);
            });
        }
        else
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Can't find \"" + dir + "\" folder");
        }
    }


}
