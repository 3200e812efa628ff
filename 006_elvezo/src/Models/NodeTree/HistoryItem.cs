/*
 * Play-history entry in the node tree that wraps one sound and flags whether it is a performance
 * file or a cloud file. Removal goes through the shared history root, which also updates the saved
 * history store. Opening the sound's folder pauses playback, then reveals the folder only for
 * local, unencrypted paths.
 */
using System;
using System.IO;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using Scheduler = System.Reactive.Concurrency.Scheduler;

namespace elvezo.Models.NodeTree;

public class HistoryItem : ChildItemBase, IChildItemBase
{
    public SoundViewModel Sound;
    private bool _IsPerfFile;
    private bool _IsCloudFile;
    public ICommand RemoveCommand { get; }

    public bool IsPerfFile
    {
        get => this._IsPerfFile;
        set => this.RaiseAndSetIfChanged(ref this._IsPerfFile, value);
    }

    public bool IsCloudFile
    {
        get => this._IsCloudFile;
        set => this.RaiseAndSetIfChanged(ref this._IsCloudFile, value);
    }

    public HistoryItem()
    {
        this.RemoveCommand = ReactiveCommand.Create(OnRemove);
        // History entries do not stay selected after a click, unlike import subfolders, which set
        // this flag to true.
        base.IsStayingOnSelect = false;
    }

    private void OnRemove()
    {
        NodeTreeViewModel.Instance.History.Remove(this);
    }

    public void OpenFolder()
    {
        string path = "";
        if (this.Sound != null)
        {
            path = this.Sound.GetFullPath();
            MainWindowViewModel.Instance.soundPlayer.Pause();
            // Encrypted paths and web URLs have no local folder to reveal, so the method returns
            // here, after playback has already been paused.
            if (Encryption.IsEncrypt(path) || path.StartsWith("http"))
                return;

            string folder = Path.GetDirectoryName(path);
            if (Directory.Exists(folder))
            {
                // The folder is opened on ReactiveUI's task-pool scheduler rather than on the
                // calling thread.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    Utils.OpenFolder(path);
                });
            }
            else
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Can't find \"" + folder + "\" folder");
            }
        }
    }
}
