/*
 * A history entry in the peek tree, tied to a played sound, that can remove itself from the
 * history list or open the sound's folder.
 */
using System.IO;
using System.Reactive.Concurrency;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using elvezo.Model.Interface;

namespace elvezo.Models.PeekTree;

public class HistoryItem : ChildItemBase
{
    public ICommand RemoveCommand { get; }
    public SoundViewModel Sound;

    public HistoryItem()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
    }

    private void OnRemove()
    {
        PeekTreeViewModel.Instance.History.Remove(this);
    }

    /// <summary>
    /// Pauses playback first. Encrypted paths and paths starting with http stop there. A missing
    /// directory shows a warning; otherwise the folder is opened on the task pool.
    /// </summary>
    public void OpenFolder()
    {
        string FilePath = "";
        if (Sound is not null)
        {
            FilePath = Sound.GetFullPath();
            MainWindowViewModel.Instance.soundPlayer.Pause();
            if (Encryption.IsEncrypt(FilePath) || FilePath.StartsWith("http")) return;
            string dir = Path.GetDirectoryName(FilePath);
            if (Directory.Exists(dir))
            {
                RxApp.TaskpoolScheduler.Schedule(() => Helper.Utils.OpenFolder(FilePath));
            }
            else
                Utils.ShowInfoMessage(LogEventType.Warning, $"Can't find \"{dir}\" folder");
        }
    }
}
