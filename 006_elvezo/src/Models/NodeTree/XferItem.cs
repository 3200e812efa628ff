/*
 * One transfer entry in the Xfers tree. Assigning tagModel builds the SoundViewModel used for
 * playback and details, including child sounds for raw split files. The two play commands select
 * this item in the tree grid and hand it to the Xfers root, which plays either the source file or
 * the produced target file. OpenFolder reveals the folder of the sound's file.
 */
using System;
using IO = System.IO;
using Collections = System.Collections;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

#nullable enable

/// <summary>
/// This is a Xfer child item that displays inside Xfer
/// </summary>
public class XferItem : ChildItemBase
{
    public XferItem() : base()
    {
        PlayTargetFileCommand = ReactiveCommand.Create(OnPlayTargetFile);
        PlaySourceFileCommand = ReactiveCommand.Create(OnPlaySourceFile);

        // I'll handle it in OnPlayTargetFile, OnPlaySourceFile
        IsStayingOnSelect = false;
    }

    /// <summary>
    /// 1. Select the Dispplay
    /// 2. Send to WaveForm
    /// 3. Get TargetFile
    /// 4. Auto Play
    /// </summary>
    private void OnPlayTargetFile()
    {
        // The item is selected first, so the grid reflects it before the root starts playback.
        CommonTreeDataGridViewModel.Instance.SelectedItem = this;
        NodeTreeViewModel.Instance.Xfers.PlayTargetFile(this);
    }

    private void OnPlaySourceFile()
    {
        CommonTreeDataGridViewModel.Instance.SelectedItem = this;
        NodeTreeViewModel.Instance.Xfers.PlaySourceFile(this);
    }

    private TagModel _tagModel;
    /// <summary>
    /// Each assignment replaces Sound with a fresh SoundViewModel copied from the tag, so value
    /// must not be null. The filename is taken from the full path rather than from the tag.
    /// </summary>
    public TagModel tagModel
    {
        get => _tagModel;
        set
        {
            _tagModel = value;

            Sound = new SoundViewModel();
            Sound.id = _tagModel.id;
            Sound.path = _tagModel.sFullPath;
            Sound.filename = Path.GetFileName(Sound.path);
            Sound.folder = _tagModel.folder;

            Sound.length = _tagModel.length;
            Sound.channels = _tagModel.channels;
            Sound.description = _tagModel.description;
            Sound.category = _tagModel.category;
            Sound.subcategory = _tagModel.subcategory;
            Sound.sample_rate = _tagModel.sample_rate;
            Sound.bit_depth = _tagModel.bit_depth;
            Sound.comments = _tagModel.comments;
            Sound.sync_point = _tagModel.sync_point;
            Sound.is_split = _tagModel.is_split;
            if (Sound.is_split == -2) // not decode, raw file
            {
                // Each split path becomes a child sound, with its folder and filename split out of
                // the path. A null or empty list adds none.
                if (_tagModel.splitPaths != null && _tagModel.splitPaths.Length > 0)
                {
                    foreach (var spPath in _tagModel.splitPaths)
                    {
                        var embededSound = new SoundViewModel();
                        embededSound.path = spPath;
                        embededSound.folder = Path.GetDirectoryName(spPath);
                        embededSound.filename = Path.GetFileName(spPath);
                        Sound.SplitSounds.Add(embededSound);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilt by the tagModel setter and null until a tag is assigned, which OpenFolder checks.
    /// </summary>
    public SoundViewModel Sound;
    
    public ICommand PlayTargetFileCommand { get; }
    public ICommand PlaySourceFileCommand { get; }

    private bool showPlayTargetButton = true;
    /// <summary>
    /// Set by XferRoot.Add; it is true only when the transfer recorded an output file.
    /// </summary>
    public bool ShowPlayTargetButton
    {
        get
        {
            return showPlayTargetButton;
        }
        set
        {
            showPlayTargetButton = value;
        }
    }

    /// <summary>
    /// Pauses playback, then opens the file's folder on the task pool so the UI thread is not
    /// blocked. Encrypted paths and paths starting with "http" are skipped, and a missing folder
    /// produces a warning instead.
    /// </summary>
    public void OpenFolder()
    {
        var filepath = "";

        if (Sound != null)
        {
            filepath = Sound.GetFullPath();
            MainWindowViewModel.Instance.soundPlayer.Pause();
            if (!Encryption.IsEncrypt(filepath) && !filepath.StartsWith("http"))
            {
                var folder = Path.GetDirectoryName(filepath);
                if (Directory.Exists(folder))
                {
                    RxApp.TaskpoolScheduler.Schedule(() => Utils.OpenFolder(filepath));
                }
                else
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Can't find \"" + folder + "\" folder");
                }
            }
        }
    }
}
