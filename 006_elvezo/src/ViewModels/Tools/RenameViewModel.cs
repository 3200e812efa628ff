using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Rules;
using elvezo.Views.Rules;
using ReactiveUI;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// The rename panel. The transfer rename (base, pre/post text, replace, remove, max length)
    /// reads and writes RenameTransferOption; the batch rename (rule panels built in the view,
    /// target field, mode, separator, presets) reads and writes RenameBatchOption. The rule
    /// panels (ruleControls), their type names (ruleTypeArray) and the rules themselves
    /// (renameRulesMgr) are kept at the same indices.
    /// </summary>
    public class RenameViewModel : Tool
    {
        public static RenameViewModel Instance;

        /// <summary>A saved batch-rename preset in the presets list.</summary>
        public class PresetListItemViewModel : ObservableObject
        {
            private string _Title = "";
            public string Title
            {
                get => _Title;
                set => SetProperty(ref _Title, value);
            }

            /// <summary>The title before an edit started; Escape returns to it.</summary>
            public string OldTitle { get; set; } = "";

            private bool _IsEditing;
            public bool IsEditing
            {
                get => _IsEditing;
                set
                {
                    if (value && !_IsEditing)
                        OldTitle = Title;
                    SetProperty(ref _IsEditing, value);
                }
            }

            private Thickness _InternalItemBorderThickness = new Thickness(0);
            public Thickness InternalItemBorderThickness
            {
                get => _InternalItemBorderThickness;
                set => SetProperty(ref _InternalItemBorderThickness, value);
            }
        }

        public RenameRulesManager renameRulesMgr = new RenameRulesManager();
        /// <summary>The rule panels shown in the view, in rule order.</summary>
        public ObservableCollection<Control> ruleControls = new ObservableCollection<Control>();
        /// <summary>The kind of each rule panel ("Rule_Case", "Rule_Source"...).</summary>
        public List<string> ruleTypeArray = new List<string>();
        public bool m_bRenameFunctionChanged;

        public ObservableCollection<PresetListItemViewModel> PresetList { get; } = new ObservableCollection<PresetListItemViewModel>();
        public string[] FieldList => GeneralDataService.RenameBatchFiledList;

        private FileSystemWatcher _fileWatcher;
        private VersionControl _version;

        public bool IsDirty { get; set; }

        private RenameTransferOption Transfer => elvezoOptions.Instance.RenameTransferOption ??= new RenameTransferOption();
        private RenameBatchOption Batch => elvezoOptions.Instance.RenameBatchOption ??= new RenameBatchOption();

        /// <summary>The rule functions (same order as RenameBatchFunctionList; IdxFunction picks one).</summary>
        public ObservableCollection<PresetListItemViewModel> FunctionList { get; } = new ObservableCollection<PresetListItemViewModel>(
            GeneralDataService.RenameBatchFunctionList.Select(x => new PresetListItemViewModel { Title = x }));

        /// <summary>Adds a rule panel of the kind named by its parameter ("Rule_Source", "Rule_Case"...).</summary>
        public ICommand AddRuleCommand { get; }
        /// <summary>Gives each selected row the new value of the target field (a new filename renames the file).</summary>
        public ICommand RenameCommand { get; }

        public RenameViewModel()
        {
            Instance = this;
            AddRuleCommand = ReactiveCommand.Create<string>(kind => AddRuleControl(kind));
            RenameCommand = ReactiveCommand.CreateFromTask(RenameSelected);
        }

        /// <summary>Sets an option value, raises the change and marks the options to be saved.</summary>
        private void Change<T>(T oldValue, T value, Action<T> set, string name)
        {
            if (EqualityComparer<T>.Default.Equals(oldValue, value))
                return;
            set(value);
            IsDirty = true;
            OnPropertyChanged(name);
            displayRenameOutput();
        }

        #region Transfer rename

        public bool IsEnabled
        {
            get => Transfer.IsEnabled;
            set => Change(Transfer.IsEnabled, value, v => Transfer.IsEnabled = v, nameof(IsEnabled));
        }

        public int IdxBase
        {
            get => Transfer.IdxBase;
            set => Change(Transfer.IdxBase, value, v =>
            {
                Transfer.IdxBase = v;
                Transfer.Base = v >= 0 && v < GeneralDataService.RenameTransferBaseList.Length ? GeneralDataService.RenameTransferBaseList[v] : "";
            }, nameof(IdxBase));
        }

        public string PreText
        {
            get => Transfer.PreText;
            set => Change(Transfer.PreText, value, v => Transfer.PreText = v, nameof(PreText));
        }

        public int IdxPre
        {
            get => Transfer.IdxPre;
            set => Change(Transfer.IdxPre, value, v =>
            {
                Transfer.IdxPre = v;
                Transfer.Pre = v >= 0 && v < GeneralDataService.RenameTransferPrePostList.Length ? GeneralDataService.RenameTransferPrePostList[v] : "";
            }, nameof(IdxPre));
        }

        public string PostText
        {
            get => Transfer.PostText;
            set => Change(Transfer.PostText, value, v => Transfer.PostText = v, nameof(PostText));
        }

        public int IdxPost
        {
            get => Transfer.IdxPost;
            set => Change(Transfer.IdxPost, value, v =>
            {
                Transfer.IdxPost = v;
                Transfer.Post = v >= 0 && v < GeneralDataService.RenameTransferPrePostList.Length ? GeneralDataService.RenameTransferPrePostList[v] : "";
            }, nameof(IdxPost));
        }

        public string ReplaceText
        {
            get => Transfer.ReplaceText;
            set => Change(Transfer.ReplaceText, value, v => Transfer.ReplaceText = v, nameof(ReplaceText));
        }

        public string WithText
        {
            get => Transfer.WithText;
            set => Change(Transfer.WithText, value, v => Transfer.WithText = v, nameof(WithText));
        }

        public int IdxRemove
        {
            get => Transfer.IdxRemove;
            set => Change(Transfer.IdxRemove, value, v =>
            {
                Transfer.IdxRemove = v;
                Transfer.Remove = v >= 0 && v < GeneralDataService.RenameTransferRemoveList.Length ? GeneralDataService.RenameTransferRemoveList[v] : "";
            }, nameof(IdxRemove));
        }

        public bool IsRemoveSpaces
        {
            get => Transfer.IsRemoveSpaces;
            set => Change(Transfer.IsRemoveSpaces, value, v => Transfer.IsRemoveSpaces = v, nameof(IsRemoveSpaces));
        }

        public bool IsStripPCIllegals
        {
            get => Transfer.IsStripPCIllegals;
            set => Change(Transfer.IsStripPCIllegals, value, v => Transfer.IsStripPCIllegals = v, nameof(IsStripPCIllegals));
        }

        private bool _IsStripPCIllegalsActive = true;
        public bool IsStripPCIllegalsActive
        {
            get => _IsStripPCIllegalsActive;
            set => SetProperty(ref _IsStripPCIllegalsActive, value);
        }

        public int IdxMaxFilenameLength
        {
            get => Transfer.IdxMaxFilenameLength;
            set => Change(Transfer.IdxMaxFilenameLength, value, v =>
            {
                Transfer.IdxMaxFilenameLength = v;
                Transfer.MaxFilenameLength = v >= 0 && v < GeneralDataService.RenameTransferMaxFilenameLengthList.Length ? GeneralDataService.RenameTransferMaxFilenameLengthList[v] : "";
            }, nameof(IdxMaxFilenameLength));
        }

        public int IdxTabCtrl
        {
            get => Transfer.IdxTabCtrl;
            set => Change(Transfer.IdxTabCtrl, value, v => Transfer.IdxTabCtrl = v, nameof(IdxTabCtrl));
        }

        public string TxtRenameTransferOutput
        {
            get => Transfer.TxtRenameTransferOutput;
            set
            {
                if (Transfer.TxtRenameTransferOutput == value) return;
                Transfer.TxtRenameTransferOutput = value;
                OnPropertyChanged();
            }
        }

        public string TxtRenameBatchOutput
        {
            get => Transfer.TxtRenameBatchOutput;
            set
            {
                if (Transfer.TxtRenameBatchOutput == value) return;
                Transfer.TxtRenameBatchOutput = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Batch rename

        public int IdxField
        {
            get => Math.Max(Batch.IdxField, 0);
            set => Change(Batch.IdxField, value, v => Batch.IdxField = v, nameof(IdxField));
        }

        public int IdxMode
        {
            get => Batch.IdxMode;
            set => Change(Batch.IdxMode, value, v => Batch.IdxMode = v, nameof(IdxMode));
        }

        public int IdxSep
        {
            get => Batch.IdxSep;
            set => Change(Batch.IdxSep, value, v => Batch.IdxSep = v, nameof(IdxSep));
        }

        public int IdxFunction
        {
            get => Batch.IdxFunction;
            set
            {
                bool fromRuleDelete = m_bRenameFunctionChanged;
                m_bRenameFunctionChanged = false;
                int old = Batch.IdxFunction;
                Change(old, value, v => Batch.IdxFunction = v, nameof(IdxFunction));
                // A function chosen in the list lays out its rules (a rule panel deleted only clears the choice).
                if (!fromRuleDelete && old != value)
                    ApplyFunction(value);
            }
        }

        /// <summary>
        /// Replaces the rules with those of a function of RenameBatchFunctionList: its target field,
        /// mode and a source rule (or a strip rule clearing the target).
        /// </summary>
        private void ApplyFunction(int idx)
        {
            string function = idx > 0 && idx < GeneralDataService.RenameBatchFunctionList.Length ? GeneralDataService.RenameBatchFunctionList[idx] : "";
            (string target, int mode, string source) = function switch
            {
                "Add [filename] to [description]" => ("description", 2, "filename"),
                "Replace [filename] with [description]" => ("filename", 0, "description"),
                "Replace [description] with [filename]" => ("description", 0, "filename"),
                "Add [description] to [filename] - Pre" => ("filename", 1, "description"),
                "Add [description] to [filename] - Post" => ("filename", 2, "description"),
                "Clear Value for Destination [field]" => (FieldList[IdxField], 0, null),
                _ => (null, 0, null)
            };
            if (target == null)
                return;
            while (ruleControls.Count > 0)
                delRuleControl(ruleControls.Count - 1);
            IdxField = Array.IndexOf(FieldList, target);
            IdxMode = mode;
            if (source == null)
            {
                var strip = (Rule_StripViewModel)AddRuleControl("Rule_Strip").DataContext;
                strip.IdxStrip = Array.IndexOf(GeneralDataService.RenameBatchStripList, "Clear Text");
            }
            else
            {
                var rule = (Rule_SourceViewModel)AddRuleControl("Rule_Source").DataContext;
                rule.IdxSourceField = rule.SourceFieldList.IndexOf(source);
            }
        }

        /// <summary>
        /// Adds a rule panel of the given kind at the end, with its rule at the same index, and
        /// shows the new output.
        /// </summary>
        public Control AddRuleControl(string kind)
        {
            Control view;
            switch (kind)
            {
                case "Rule_Source": view = new Rule_SourceView(); renameRulesMgr.AddRenameRule(new RenameSourceRule()); break;
                case "Rule_Strip": view = new Rule_StripView(); renameRulesMgr.AddRenameRule(new RenameStripRule()); break;
                case "Rule_Case": view = new Rule_CaseView(); renameRulesMgr.AddRenameRule(new RenameCaseRule()); break;
                case "Rule_Replace": view = new Rule_ReplaceView(); renameRulesMgr.AddRenameRule(new RenameReplaceRule()); break;
                case "Rule_FreeText": view = new Rule_FreeTextView(); renameRulesMgr.AddRenameRule(new RenameFreeTextRule()); break;
                case "Rule_Number": view = new Rule_NumberView(); renameRulesMgr.AddRenameRule(new RenameNumberRule()); break;
                default: return null;
            }
            ruleControls.Add(view);
            ruleTypeArray.Add(kind);
            ReOrderIdx();
            // A source panel shows its first field: its rule takes that field at once.
            if (view.DataContext is Rule_SourceViewModel source)
                ((RenameSourceRule)renameRulesMgr.m_bradavanRenameRules[ruleControls.Count - 1]).SetSourceText(source.SourceFieldList[source.IdxSourceField]);
            IsDirty = true;
            displayRenameOutput();
            return view;
        }

        /// <summary>
        /// Runs the rules over the selected rows: each row's target field takes its new value, a new
        /// filename renames the file on disk (the extension is kept), and the changed rows are saved
        /// to the catalogue. Returns the number of rows changed.
        /// </summary>
        public async Task<int> RenameSelected()
        {
            var selected = ResultsViewModel.Instance?.SelectedSounds?.ToList();
            if (selected == null || selected.Count == 0 || renameRulesMgr.GetRuleCount() == 0)
                return 0;
            string field = FieldList[IdxField];
            var changed = new List<SoundViewModel>();
            for (int i = 0; i < selected.Count; i++)
            {
                var row = selected[i];
                string value = renameRulesMgr.GetNewAttribute(row, false, i, selected.Count > 1);
                if (value == "Not Allowed for HTTP Files:")
                {
                    Utils.ShowMessage(LogEventType.Warning, "Rename:", "Web files can't be renamed.");
                    return 0;
                }
                if (field == "filename" && (Path.GetFileNameWithoutExtension(value).Length == 0 || Utils.ContainsInvalidChars(value)))
                    continue;
                string oldValue = row.GetValue(field)?.ToString() ?? "";
                if (value == oldValue)
                    continue;
                string oldPath = row.GetFullPath();
                row.SetValueWithModelChanging(field, value);
                if (field == "filename" && File.Exists(oldPath))
                {
                    try
                    {
                        File.Move(oldPath, row.GetFullPath());
                    }
                    catch (Exception ex)
                    {
                        row.SetValueWithModelChanging(field, oldValue);
                        Utils.ShowMessage(LogEventType.eError, "File Renaming Error", ex.Message);
                        continue;
                    }
                }
                changed.Add(row);
            }
            var db = ((App)Application.Current)?.GetDBProvider();
            if (db != null)
            {
                foreach (var row in changed)
                    await db.OnUpdateSound(row.Model);
            }
            Utils.SetMark($"Rename: {changed.Count} of {selected.Count} Records", true);
            displayRenameOutput();
            return changed.Count;
        }

        public int IdxPreset
        {
            get => Batch.IdxPreset;
            set => Change(Batch.IdxPreset, value, v => Batch.IdxPreset = v, nameof(IdxPreset));
        }

        /// <summary>A new id for a rule panel (its position once added at the end).</summary>
        public int GetControlID()
        {
            return ruleControls.Count;
        }

        /// <summary>Each rule panel's id is its position, so moves and deletes keep them in step.</summary>
        public void ReOrderIdx()
        {
            for (int i = 0; i < ruleControls.Count; i++)
            {
                var field = ruleControls[i]?.GetType().GetField("id");
                if (field != null && field.FieldType == typeof(int))
                    field.SetValue(ruleControls[i], i);
            }
        }

        /// <summary>Removes the rule panel at id together with its rule.</summary>
        public void delRuleControl(int id)
        {
            if (id < 0 || id >= ruleControls.Count)
                return;
            ruleControls.RemoveAt(id);
            if (id < ruleTypeArray.Count)
                ruleTypeArray.RemoveAt(id);
            if (id < renameRulesMgr.GetRuleCount())
                renameRulesMgr.RemoveRenameRule(id);
            ReOrderIdx();
            IsDirty = true;
            displayRenameOutput();
        }

        /// <summary>
        /// The batch rules applied to a name: the rules build a new value of the target field, so
        /// they apply to a name only when that field is the filename.
        /// </summary>
        public string ApplyBatchRule(string name)
        {
            if (renameRulesMgr.GetRuleCount() == 0 || FieldList[IdxField] != "filename")
                return name;
            try
            {
                // The sound being named: the file the transfer is writing when it is one of the selected rows, its place numbering it.
                var selected = ResultsViewModel.Instance?.SelectedSounds;
                var tag = MainWindowViewModel.Instance?.currentProcessedTagModel;
                var row = selected?.FirstOrDefault(s => tag != null && s.id == tag.id) ?? ResultsViewModel.Instance?.SelectedSound;
                if (row == null)
                    return name;
                string result = renameRulesMgr.GetNewAttribute(row, false, Math.Max(selected?.IndexOf(row) ?? 0, 0), selected?.Count > 1);
                return string.IsNullOrEmpty(result) ? name : Path.GetFileNameWithoutExtension(result);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "ApplyBatchRule: " + ex.Message);
                return name;
            }
        }

        /// <summary>Shows both previews for the selected sound.</summary>
        public void displayRenameOutput()
        {
            var row = ResultsViewModel.Instance?.SelectedSound;
            if (row == null)
                return;
            try
            {
                string name = Path.GetFileNameWithoutExtension(row.filename ?? "");
                if (IsEnabled)
                {
                    NewNameUtil.GetPrePost();
                    name = Utils.ReplaceWithThis(name, ReplaceText, WithText);
                    name = NewNameUtil.RenameRemove(name);
                    name = ApplyBatchRule(name);
                    name = NewNameUtil.sPre + name + NewNameUtil.sPost;
                }
                TxtRenameTransferOutput = name + Path.GetExtension(row.filename ?? "");
                TxtRenameBatchOutput = renameRulesMgr.GetRuleCount() == 0 ? "" : renameRulesMgr.GetNewAttribute(row);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "displayRenameOutput: " + ex.Message);
            }
        }

        #endregion

        #region Presets

        /// <summary>Ends the edit of a preset title, keeping the new title (an empty one is refused).</summary>
        public void RenamePresetlist(PresetListItemViewModel item)
        {
            if (item == null)
                return;
            if (string.IsNullOrWhiteSpace(item.Title) || PresetList.Any(x => x != item && x.Title == item.Title))
            {
                EscapeRenamePresetlist(item);
                return;
            }
            item.IsEditing = false;
            item.OldTitle = item.Title;
            IsDirty = true;
        }

        public void EscapeRenamePresetlist(PresetListItemViewModel item)
        {
            if (item == null)
                return;
            item.Title = item.OldTitle;
            item.IsEditing = false;
        }

        public void OnDeletePresetCommand()
        {
            int idx = IdxPreset;
            if (idx < 0 || idx >= PresetList.Count)
                return;
            PresetList.RemoveAt(idx);
            IdxPreset = Math.Min(idx, PresetList.Count - 1);
            IsDirty = true;
        }

        #endregion

        /// <summary>Watches a folder being renamed in; stopped when the app closes.</summary>
        public void StopFileWatcher()
        {
            if (_fileWatcher == null)
                return;
            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.Dispose();
            _fileWatcher = null;
        }

        public void UpdateVersion(VersionControl version)
        {
            _version = version;
        }

        /// <summary>
        /// Makes sure the folder of targetPath exists before a file is written there (a path
        /// starting with "http" needs none).
        /// </summary>
        public static void FilteredPath(string sourcePath, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(targetPath) || targetPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            string folder = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            if (overwrite && File.Exists(targetPath))
                File.Delete(targetPath);
        }
    }
}
