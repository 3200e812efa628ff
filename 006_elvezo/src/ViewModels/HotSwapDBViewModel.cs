/*
 * Holds one database entry in the hot-swap list: its name, path, connection string, and whether it
 * is local, remote or shared, active, visible or hovered. The three location flags act like radio
 * buttons, so setting one true clears the other two. Activation is copied into IsOpened, which
 * prevents hiding the entry and freezes IsPointerOver. A PropertyChanged handler set up in the
 * constructor forwards IsOpened to the reconnect button of ManageDBOptionViewModel when this entry
 * is the selected remote DB. Visibility changes are passed to MainWindowViewModel, and GetModel
 * copies the stored fields into a HotSwapDBModel.
 */
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.ViewModels
{
    public class HotSwapDBViewModel : ReactiveUI.ReactiveObject
    {
        private bool _IsPrimaryDBActivated = false;
        public bool IsPrimaryDBActivated 
        { 
            get { return _IsPrimaryDBActivated; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsPrimaryDBActivated, value);
                // IsOpened is assigned on every set, which triggers the constructor's
                // reconnect-button handler whenever the value actually changes.
                this.IsOpened = value;
            }
        }

        private bool _IsOpened = false;
        public bool IsOpened
        {
            get { return _IsOpened; }
            set { this.RaiseAndSetIfChanged(ref _IsOpened, value); }
        }

        private bool _IsEditing = false;
        public bool IsEditing
        {
            get { return _IsEditing; }
            set { this.RaiseAndSetIfChanged(ref _IsEditing, value); }
        }

        private bool _IsChecked = true;


        private bool _IsLocalDB;
        public bool IsLocalDB
        {
            get { return _IsLocalDB; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsLocalDB, value);
                // Only a true value clears the other flags; their setters receive false and do not
                // cascade back. Setting false touches nothing, so all three can be false at once.
                if (value == true)
                {
                    this.IsRemoteDB = false;
                    this.IsShareDB = false;
                }
            }
        }

        private bool _IsRemoteDB;
        public bool IsRemoteDB
        {
            get { return _IsRemoteDB; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsRemoteDB, value);
                if (value == true)
                {
                    this.IsLocalDB = false;
                    this.IsShareDB = false;
                }
            }
        }

        private bool _IsShareDB;
        public bool IsShareDB
        {
            get { return _IsShareDB; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsShareDB, value);
                if (value == true)
                {
                    this.IsLocalDB = false;
                    this.IsRemoteDB = false;
                }
            }
        }

        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                // The previous value is captured before the set so that MainWindowViewModel is
                // told only about a real change.
                bool oldVal = _IsChecked;

                this.RaiseAndSetIfChanged(ref _IsChecked, value);
                // While the entry is open, a false is undone. Trace: the value is true, the entry
                // is open, and false is set; the field becomes false, the warning shows, the
                // nested set to true sees an old value of false, notifies the main window, and
                // then the outer call returns.
                if (this.IsOpened == true && value == false)
                {
                    elvezo.Helper.Utils.ShowInfoMessage(elvezo.Helper.LogEventType.Warning, "This Database is set to 'Active':", "You can NOT remove it's visiblility from the DB Hotswap box when Active.", 0, false, true);
                    this.IsChecked = true;
                    return;
                }
                if (ViewModels.MainWindowViewModel.Instance != null && (oldVal != value)) ViewModels.MainWindowViewModel.Instance.ShowHideHotSwapDB(this);
            }
        }

        private string _Name = "";
        public string Name
        {
            get { return _Name; }
            set { this.RaiseAndSetIfChanged(ref _Name, value); }
        }

        private string _FullPath = "";
        public string FullPath
        {
            get { return _FullPath; }
            set { this.RaiseAndSetIfChanged(ref _FullPath, value); }
        }

        private string _ConnectionString = "";
        public string ConnectionString
        {
            get { return _ConnectionString; }
            set { this.RaiseAndSetIfChanged(ref _ConnectionString, value); }
        }

        /// <summary>
        /// This value is computed on each read; no change notification is raised for it when
        /// FullPath changes.
        /// </summary>
        public string DBHotSwapTip => "Database Location:" + System.Environment.NewLine + this.FullPath;

        public ICommand CheckCommand { get; set; }
        public ICommand RemoveCommand { get; set; }


        private bool _IsPointerOver = false;

        public bool IsPointerOver
        {
            get { return _IsPointerOver; }
            set
            {
                // Hover updates are dropped while the entry is open, so the flag keeps the value
                // it held when the entry opened.
                if (IsOpened == false)
                {
                    this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
                }
            }
        }
        public string LocalFilePath = "";

        public bool IsForceOpen = false;

        public HotSwapDBViewModel()
        {
            CheckCommand = ReactiveUI.ReactiveCommand.Create(OnDatabaseCheckedChanges);
            RemoveCommand = ReactiveUI.ReactiveCommand.Create(OnRemove);

            // Reacts only to IsOpened changes, and only when this entry is remote and is the same
            // object as SelectedRemoteDB.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsOpened")
                {
                    if (this.IsRemoteDB &&
                        ViewModels.Options.ManageDBOptionViewModel.Instance.SelectedRemoteDB != null &&
                        ViewModels.Options.ManageDBOptionViewModel.Instance.SelectedRemoteDB == this)
                    {
                        ViewModels.Options.ManageDBOptionViewModel.Instance.IsVisibleReconnectButton = this.IsOpened;
                    }
                }
            };
        }

        private void OnRemove()
        {
            // Removal does nothing while MainWindowViewModel reports that database processing is
            // under way.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
            ViewModels.Options.ManageDBOptionViewModel.Instance.OnRemoveDatabase(this);
        }

        private void OnDatabaseCheckedChanges()
        {
            // The toggle goes through the IsChecked setter, so the rule that an open entry cannot
            // be hidden still applies.
            this.IsChecked = !this.IsChecked;
        }

        /// <summary>
        /// Only Name, FullPath and ConnectionString are copied; the location, visibility and
        /// activation flags are not part of the model.
        /// </summary>
        public Models.Options.HotSwapDBModel GetModel()
        {
            Models.Options.HotSwapDBModel model = new Models.Options.HotSwapDBModel()
            {
                Name = this.Name,
                FullPath = this.FullPath,
                ConnectionString = this.ConnectionString
            };

            return model;
        }

    }
}
