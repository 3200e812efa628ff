/*
 * Binds the General options page to the shared GeneralOption object: each setting property reads
 * and writes that object's fields by reference, raises a change and sets IsDirty. The constructor
 * stores itself in the static Instance and wires three commands: open a folder, request a
 * preferences wipe at next start, and clone the settings to a removable or network drive. The
 * field initializers read elvezoOptions.Instance and MainWindowViewModel.Instance, so both must
 * exist before this view model is built. The tooltip delay is pushed onto the main window both
 * when its setting changes and once at startup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Helper;
using elvezo.Services;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// View model of the General options page. Every property writes straight into the shared
    /// GeneralOption and marks the page dirty; elvezoOptions saves GeneralOption when IsDirty is set.
    /// </summary>
    public class GeneralOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Each construction overwrites this, so it refers to the most recently built page.
        /// </summary>
        public static GeneralOptionViewModel Instance;
        /// <summary>
        /// Setters set this even when the value is unchanged, because RaiseAndSetIfChanged only
        /// skips the notification, not the following statement.
        /// </summary>
        public bool IsDirty = false;

        /// <summary>
        /// Setters pass members of this object by ref, which C# allows only for fields, so
        /// GeneralOption exposes these settings as fields.
        /// </summary>
        private GeneralOption _Options = elvezoOptions.Instance.GeneralOption;
        private VersionControl _Version = MainWindowViewModel.Instance.Version;

        /// <summary>
        /// The choices of the "Max. Records Returned" box; 0 stands for no limit.
        /// </summary>
        private static readonly int[] MaxRecordsValues = { 100, 500, 1000, 5000, 10000, 50000, 0 };

        public GeneralOptionViewModel()
        {
            Instance = this;
            // The command parameter is handed to Utils.OpenUrl as the folder path.
            OpenSettingsFolderCommand = ReactiveCommand.Create<string>(path => Utils.OpenUrl(path));
            ResetPreferencesCommand = ReactiveCommand.CreateFromTask(OnResetPreferences);
            CloneSettingsCommand = ReactiveCommand.Create(OnCloneSettings);
        }

        public ICommand OpenSettingsFolderCommand { get; }
        public ICommand ResetPreferencesCommand { get; }
        public ICommand CloneSettingsCommand { get; }

        public VersionControl Version
        {
            get => _Version;
            set => this.RaiseAndSetIfChanged(ref _Version, value);
        }

        /// <summary>
        /// Goes through the Version setter, so bound views are notified only when the version
        /// object differs.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
        }

        /// <summary>
        /// A new list is built on every read, in the same order as MaxRecordsValues, so a list
        /// index maps directly to an array index; for example, index 6 is "All" and stores 0.
        /// </summary>
        public List<string> MaxRecordsList
        {
            get
            {
                var list = new List<string>();
                foreach (var v in MaxRecordsValues)
                    list.Add(v == 0 ? "All" : v.ToString());
                return list;
            }
        }

        public int SelectedMaxRecordsIdx
        {
            get
            {
                int idx = System.Array.IndexOf(MaxRecordsValues, _Options.MaxRecordsReturned);
                // A stored value outside the choices, such as 2000, displays as the 1000 entry
                // (index 2), but the stored value stays 2000 until the user picks one.
                return idx < 0 ? System.Array.IndexOf(MaxRecordsValues, 1000) : idx;
            }
            set
            {
                // An index of -1, as sent when the box is cleared, and any index past the end are
                // ignored without marking the page dirty.
                if (value < 0 || value >= MaxRecordsValues.Length)
                    return;
                _Options.MaxRecordsReturned = MaxRecordsValues[value];
                IsDirty = true;
                // With no name given, the notification is raised for this property.
                this.RaisePropertyChanged();
            }
        }

        public bool IsDimPlayedRecords
        {
            get => _Options.IsDimPlayedRecords;
            set { this.RaiseAndSetIfChanged(ref _Options.IsDimPlayedRecords, value); IsDirty = true; }
        }

        public bool IsRetainDimmedRecords
        {
            get => _Options.IsRetainDimmedRecords;
            set { this.RaiseAndSetIfChanged(ref _Options.IsRetainDimmedRecords, value); IsDirty = true; }
        }

        public bool IsExpandRowsDynamically
        {
            get => _Options.IsExpandRowsDynamically;
            set { this.RaiseAndSetIfChanged(ref _Options.IsExpandRowsDynamically, value); IsDirty = true; }
        }

        public bool IsDisableSplitPlayback
        {
            get => _Options.IsDisableSplitPlayback;
            set { this.RaiseAndSetIfChanged(ref _Options.IsDisableSplitPlayback, value); IsDirty = true; }
        }

        public bool IsShowAlbumArt
        {
            get => _Options.IsShowAlbumArt;
            set { this.RaiseAndSetIfChanged(ref _Options.IsShowAlbumArt, value); IsDirty = true; }
        }

        public bool IsShowMiniWaveforms
        {
            get => _Options.IsShowMiniWaveforms;
            set { this.RaiseAndSetIfChanged(ref _Options.IsShowMiniWaveforms, value); IsDirty = true; }
        }

        public bool IsCloudNAS
        {
            get => _Options.IsCloudNAS;
            set { this.RaiseAndSetIfChanged(ref _Options.IsCloudNAS, value); IsDirty = true; }
        }

        public bool IsRecallTabStates
        {
            get => _Options.IsRecallTabStates;
            set { this.RaiseAndSetIfChanged(ref _Options.IsRecallTabStates, value); IsDirty = true; }
        }

        public bool IsExternalSettings
        {
            get => _Options.IsExternalSettings;
            set { this.RaiseAndSetIfChanged(ref _Options.IsExternalSettings, value); IsDirty = true; }
        }

        public bool IsLegacySplitDetection
        {
            get => _Options.IsLegacySplitDetection;
            set { this.RaiseAndSetIfChanged(ref _Options.IsLegacySplitDetection, value); IsDirty = true; }
        }

        /// <summary>The languages the tooltips come in (LocalizationService's string tables).</summary>
        public List<string> AvailableLanguages => LocalizationService.Instance.AvailableLanguages;

        public int SelectedLanguageIdx
        {
            // Returns -1 when the saved language is not in the list, which leaves the box with no
            // selection.
            get => AvailableLanguages.IndexOf(_Options.Language);
            set
            {
                if (value < 0 || value >= AvailableLanguages.Count)
                    return;
                _Options.Language = AvailableLanguages[value];
                IsDirty = true;
                // Runs after Language is stored, so the localization service reads the new choice.
                LocalizationService.Instance.InitializeFromOptions();
                this.RaisePropertyChanged();
            }
        }

        /// <summary>Where the settings are read and written: the external drive's folder when one is in use.</summary>
        public bool IsExternalSettingsActive => ExternalSettingsManager.Instance.IsUsingExternalSettings;
        /// <summary>
        /// These labels and paths are computed on every read from the current settings location.
        /// </summary>
        public string SettingsLocationTypeLabel => IsExternalSettingsActive ? "External Settings:" : "Local Settings:";
        public string CurrentSettingsPath => IsExternalSettingsActive ? ExternalSettingsManager.Instance.ActiveLocationPath : elvezoOptions.GetBaseFolderPath();
        public string ShortenedSettingsPath => Shorten(CurrentSettingsPath);
        public string DocumentsFolderPath => Utils.GetDocumentFolder();
        public string ShortenedDocumentsPath => Shorten(DocumentsFolderPath);

        /// <summary>A path with the home folder written as "~".</summary>
        private static string Shorten(string path)
        {
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            // For example, with home "/home/me", "/home/me/Documents" becomes "~/Documents"; a
            // null path or one outside home is returned unchanged.
            return !string.IsNullOrEmpty(home) && path != null && path.StartsWith(home) ? "~" + path.Substring(home.Length) : path;
        }

        /// <summary>The drives the settings can be cloned to.</summary>
        public List<string> ExternalSettingsList => DriveInfo.GetDrives()
            .Where(d => d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network))
            .Select(d => d.RootDirectory.FullName).ToList();

        /// <summary>
        /// -1 means no drive is chosen. The index refers to ExternalSettingsList, which is rebuilt
        /// on each read.
        /// </summary>
        private int _SelectedExternalSettingsIdx = -1;
        public int SelectedExternalSettingsIdx
        {
            get => _SelectedExternalSettingsIdx;
            set => this.RaiseAndSetIfChanged(ref _SelectedExternalSettingsIdx, value);
        }

        /// <summary>"Prefs Wipe": the settings files are deleted when the app starts next.</summary>
        private async System.Threading.Tasks.Task OnResetPreferences()
        {
            // Only the primary button continues; any other result leaves the settings untouched.
            var result = await Utils.ShowQuestion("Wipe Preferences?", "All settings go back to their defaults the next time elvezo starts.");
            if (result != ContentDialogResult.Primary)
                return;
            // Only a flag is written here; the settings files stay in place while the app runs.
            ExternalSettingsManager.Instance.CreatePrefsWipeFlag();
            Utils.ShowInfoMessage(LogEventType.Information, "Preferences Wipe:", "Restart elvezo to start with default settings.");
        }

        /// <summary>"Clone": the settings in use are copied to the drive chosen beside the button.</summary>
        private void OnCloneSettings()
        {
            // The drive list is read again and the index checked against it, because drives can
            // appear or go away after the selection was made.
            var drives = ExternalSettingsList;
            if (SelectedExternalSettingsIdx < 0 || SelectedExternalSettingsIdx >= drives.Count)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Clone Settings:", "Choose a drive to clone the settings to first.");
                return;
            }
            string drive = drives[SelectedExternalSettingsIdx];
            // The outcome of CloneSettings chooses between the success and error messages; on
            // failure, only the drive root is shown.
            if (ExternalSettingsManager.Instance.CloneSettings(drive))
                Utils.ShowInfoMessage(LogEventType.Success, "Settings Cloned:", $"The settings are on '{drive}'. Switch on 'Use External Settings' to use them.");
            else
                Utils.ShowInfoMessage(LogEventType.Error, "Clone Settings Failed:", drive);
        }

        public bool IsTooltipsDelayed
        {
            get => _Options.IsTooltipsDelayed;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.IsTooltipsDelayed, value);
                IsDirty = true;
                // Applied immediately, so the new delay takes effect without a restart.
                ApplyTooltipDelay(value);
            }
        }

        /// <summary>
        /// Called once the app has started, to apply the saved tooltip delay to the main window.
        /// </summary>
        public static void ApplyTooltipDelaySettingOnStartup()
        {
            // Reads the option from elvezoOptions directly, so it works before any
            // GeneralOptionViewModel has been built.
            ApplyTooltipDelay(elvezoOptions.Instance.GeneralOption.IsTooltipsDelayed);
        }

        /// <summary>
        /// ShowDelay is inherited, so setting it on the main window sets it for every control in it.
        /// Delayed tooltips wait 1.5 s, the others show after Avalonia's default 400 ms.
        /// </summary>
        private static void ApplyTooltipDelay(bool isDelayed)
        {
            // Outside a classic desktop lifetime, or before the main window exists, nothing is
            // applied; the delay then takes effect only when this runs again.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow != null)
            {
                ToolTip.SetShowDelay(desktop.MainWindow, isDelayed ? 1500 : 400);
            }
        }
    }
}
