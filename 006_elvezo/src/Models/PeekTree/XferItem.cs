/*
 * A transfer entry in the peek tree: assigning tagModel builds a new SoundViewModel from it. The
 * play commands select this item in the shared grid and hand it to the Xfers root, and OpenFolder
 * shows the sound's folder.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.PeekTree;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Windows.Input;

namespace elvezo.Models.PeekTree;

public class XferItem : ChildItemBase, IChildItemBase
{
    TagModel _tagModel;
    public TagModel tagModel
    {
        get => _tagModel;
        // The value must not be null, and each assignment replaces Sound with a fresh copy of the
        // tag's fields, so edits made to the previous Sound are lost.
        set
        {
            _tagModel = value;
            Sound = new SoundViewModel();
            Sound.id = _tagModel.srcDBId;
            Sound.path = _tagModel.originalFile;
            Sound.filename = Path.GetFileName(Sound.path);
            Sound.folder = _tagModel.folder;
            Sound.length = _tagModel.length;
            Sound.channels = _tagModel.channels;
            Sound.description = _tagModel.description;
            Sound.category = _tagModel.category;
            Sound.subcategory = _tagModel.subcategory;
            Sound.sample_rate = _tagModel.sampleRate;
            Sound.bit_depth = _tagModel.bits;
            Sound.comments = _tagModel.comments;
            Sound.sync_point = _tagModel.syncpoint;
        }
    }
    public SoundViewModel Sound;

    public ICommand PlayTargetFileCommand { get; }
    public ICommand PlaySourceFileCommand { get; }

    bool showPlayTargetButton = true;
    /// <summary>
    /// It raises no change notification; XferRoot.Add sets it in the object initializer, before the
    /// item is shown.
    /// </summary>
    public bool ShowPlayTargetButton
    {
        get => showPlayTargetButton;
        set
        {
            showPlayTargetButton = value;
        }
    }

    public XferItem()
    {
        PlayTargetFileCommand = ReactiveCommand.Create(OnPlayTargetFile);
        PlaySourceFileCommand = ReactiveCommand.Create(OnPlaySourceFile);
    }

    private void OnPlayTargetFile()
    {
        // Selecting first puts the grid on this item before playback is handed over.
        CommonTreeDataGridViewModel.Instance.SelectedItem = (IChildItemBase)this;
        PeekTreeViewModel.Instance.Xfers.PlayTargetFile(this);
    }

    private void OnPlaySourceFile()
    {
        CommonTreeDataGridViewModel.Instance.SelectedItem = (IChildItemBase)this;
        PeekTreeViewModel.Instance.Xfers.PlaySourceFile(this);
    }

    public void OpenFolder()
    {
        // Does nothing when Sound is null.
        string filename = "";
        if (Sound != null)
        {
            filename = Sound.GetFullPath();
            MainWindowViewModel.Instance.soundPlayer.Pause();
            // Playback is paused even when the method returns early for an encrypted path or one
            // starting with "http".
            if (Encryption.IsEncrypt(filename) || filename.StartsWith("http"))
                return;

            string folder = Path.GetDirectoryName(filename);
            // Runs on the task pool scheduler so the UI thread is not held; a missing directory
            // gives a warning instead.
            if (Directory.Exists(folder))
                RxApp.TaskpoolScheduler.Schedule(() => Utils.OpenFolder(filename));
            else
                Utils.ShowInfoMessage(LogEventType.Warning, $"Can't find \"{folder}\" folder");
        }
    }
}
