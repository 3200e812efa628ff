/*
 * A history tree entry that wraps a SoundViewModel and exposes flags for the kind of file it
 * holds. Its remove command takes it out of NodeTreeViewModel's History list, and OpenFolder opens
 * the folder that contains the sound's file.
 */
using System.IO;
using System.Reactive.Concurrency;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class HistoryItem : ChildItemBase
{
    public SoundViewModel? Sound;
    private bool _IsPerfFile;
    private bool _IsCloudFile;

    public ICommand RemoveCommand { get; }

    public bool IsPerfFile
    {
        get => _IsPerfFile;
        set => this.RaiseAndSetIfChanged(ref _IsPerfFile, value);
    }

    public bool IsCloudFile
    {
        get => _IsCloudFile;
        set => this.RaiseAndSetIfChanged(ref _IsCloudFile, value);
    }

    public HistoryItem()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        IsStayingOnSelect = false;
    }

    private void OnRemove()
    {
        NodeTreeViewModel.Instance.History.Remove(this);
    }

    /// <summary>
    /// Does nothing when no sound is attached.
    /// </summary>
    public void OpenFolder()
    {
        string path = "";
        if (Sound != null)
        {
            path = Sound.GetFullPath();

            // The player is paused before the path checks, so it pauses even when no folder is
            // opened.
            MainWindowViewModel.Instance.soundPlayer.Pause();
            
            // Encrypted paths and paths starting with http have no local folder to open, so the
            // method returns here.
            if (path.IsEncrypt() || path.StartsWith("http"))
                return;

            string folder = Path.GetDirectoryName(path)!;
            if (Directory.Exists(folder))
            {
                // Opening the folder runs on the task pool scheduler and is given the full file
                // path, not the folder.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { Utils.OpenFolder(path); });
            }
            else
            {
                Helper.Utils.ShowInfoMessage(LogEventType.Notice, $"Can't find \"{folder}\" folder");
            }
        }
    }
}
