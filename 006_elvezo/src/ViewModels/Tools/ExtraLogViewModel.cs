/*
 * Keeps an in-memory list of log messages for a dockable tool panel, reached through a lazily
 * created shared instance. Two commands open Debug.log in the documents folder, or the folder that
 * holds it. AddLogItem may be called from any thread: it creates the list on first use under a
 * static lock, then posts the append to the Avalonia UI thread.
 */
using System.Collections.ObjectModel;
using System.IO;
using elvezo.Models.Tools;
using Dock.Model.Mvvm.Controls;

namespace elvezo.ViewModels.Tools
{
    public class ExtraLogViewModel : Tool
    {
        #region Definitions

        /// <summary>
        /// Raised on the UI thread, inside the lock, right after the item is appended to LogList.
        /// </summary>
        public event delItemInserted? OnItemInserted;
        public delegate void delItemInserted(ExtraLogModel item);

        private static ExtraLogViewModel? _Instance = null;
        private ObservableCollection<ExtraLogModel> _LogList;
        private static readonly object _logLock = new object();
        #endregion

        #region Public Methods

        public static ExtraLogViewModel Instance
        {
            get
            {
                // Built on first access and reused after that.
                _Instance ??= new ExtraLogViewModel();
                return _Instance;
            }
        }

        public ObservableCollection<ExtraLogModel> LogList
        {
            get => _LogList;
            set => SetProperty(ref _LogList, value);
        }

        public System.Windows.Input.ICommand OpenLogFileCommand { get; set; }
        public System.Windows.Input.ICommand ViewLogLocationCommand { get; set; }

        public ExtraLogViewModel()
        {
            Id = "ExtraLog";
            Title = "Log File";

            OpenLogFileCommand =
                ReactiveUI.ReactiveCommand.Create(OnOpenLogFile);
            ViewLogLocationCommand =
                ReactiveUI.ReactiveCommand.Create(OnViewLogLocation);
        }

        private void OnViewLogLocation()
        {
            var path = System.IO.Path.Combine(Helper.Utils.GetDocumentFolder(), "Debug.log");
            var folderFullName = System.IO.Path.GetDirectoryName(path);
            // If the folder exists, opening runs on the task pool rather than the calling thread.
            // Otherwise an error message names the missing folder.
            if (Directory.Exists(folderFullName))
            {
                System.Reactive.Concurrency.Scheduler.Schedule(ReactiveUI
                        .RxApp.TaskpoolScheduler, () => Helper.Utils.OpenFolder(path));
                return;
            }

            Utils.ShowInfoMessage(Helper.LogEventType.Error,
                $"Can't find \"{folderFullName}\" folder");
        }

        private void OnOpenLogFile()
        {
            var path = System.IO.Path.Combine(Helper.Utils.GetDocumentFolder(), "Debug.log");
            // Uses the same Debug.log path as OnViewLogLocation, with no existence check first.
            Utils.OpenUrl(path);
        }

        public void AddLogItem(string msg)
        {
            if (LogList == null)
            {
                lock (_logLock)
                {
                    // The null test is repeated under the lock so that concurrent first callers
                    // create only one collection.
                    LogList ??= new ObservableCollection<ExtraLogModel>();
                }
            }
            // Id is always 0 for items added here.
            var item = new ExtraLogModel { Id = 0, Log = msg };

            // Ensure we're on the UI thread and access collection safely
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                lock (_logLock)
                {
                    LogList.Add(item);

                    // Raise event after adding to collection
                    OnItemInserted?.Invoke(item);
                }
            });
        }

        #endregion
    }
}
