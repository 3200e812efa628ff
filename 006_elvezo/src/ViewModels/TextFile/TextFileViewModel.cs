/*
 * Loads a separated text file into a header and rows, maps its columns to record fields and its
 * group names to groups, and writes the mapped values into the matching database records; it also
 * exports records to a separated text file. LoadFile fills _header, _rows and FieldMappings, then
 * starts filling GroupMappings from them. Import reads all of these to find each row's record,
 * saves the changed records in one batch and then adds them to groups. Export takes its records,
 * fields and separator from the export options, quotes values as needed and writes a header line
 * followed by one line per record. The panel's choices are read from and written to the shared
 * text file option objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.TextFile;
using elvezo.ViewModels.Documents;
using elvezo.Views;
using ReactiveUI;

namespace elvezo.ViewModels.Tools;

/// <summary>
/// The Text File panel: imports metadata from a separated text file into the records it names
/// (by path, or by file name when relinking by name is on), with a mapping of its columns to the
/// record fields and of its group names to groups; and exports records to a separated text file.
/// Separators, destination and export choices are kept in the text file options.
/// </summary>
public class TextFileViewModel : Tool
{
    /// <summary>
    /// Placeholder destination. A column mapped to it is never written, and LoadFile gives it to
    /// any column whose header matches no field.
    /// </summary>
    public const string NoField = "(none)";
    // The fields that name the file: they find the record and are not written by an import.
    private static readonly string[] KeyFields = { "filename", "folder", "path" };

    /// <summary>
    /// The option lists shown in the panel. The Idx properties index into these arrays, and the
    /// text checks such as "Comma", ".CSV" and "All Fields" compare against their entries.
    /// </summary>
    public string[] SeparatorList => GeneralDataService.TextFileSeparators;
    public string[] DestinationList => GeneralDataService.TextFileImportDestinations;
    public string[] FormatList => GeneralDataService.TextFileExportFormats;
    public string[] ExportRecordList => GeneralDataService.TextFileExportRecords;
    public string[] ExportFieldList => GeneralDataService.TextFileExportFields;

    public ObservableCollection<FieldMapping> FieldMappings { get; } = new ObservableCollection<FieldMapping>();
    public ObservableCollection<GroupMapping> GroupMappings { get; } = new ObservableCollection<GroupMapping>();

    public ICommand SelectFileCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ExportCancelCommand { get; }

    /// <summary>
    /// State of the loaded file: _header is its first line split and trimmed, and _rows holds every
    /// later non-blank line split but not trimmed. ColumnOf and Import read both.
    /// </summary>
    private string _filePath = "";
    private char _fileSeparator = '\t';
    private List<string> _header = new List<string>();
    private List<List<string>> _rows = new List<List<string>>();
    /// <summary>
    /// Replaced by each Export, so ExportCancelCommand cancels the export that is running now.
    /// </summary>
    private CancellationTokenSource _exportCts;

    /// <summary>
    /// Read on each access, so the panel always edits the current options instance.
    /// </summary>
    private static elvezo.Models.Options.TextFileImportOption ImportOption => elvezoOptions.Instance.TextFileImportOption;
    private static elvezo.Models.Options.TextFileExportOption ExportOption => elvezoOptions.Instance.TextFileExportOption;

    public TextFileViewModel()
    {
        SelectFileCommand = ReactiveCommand.CreateFromTask(OnSelectFile);
        ImportCommand = ReactiveCommand.CreateFromTask(async () => { await Import(); });
        ExportCommand = ReactiveCommand.CreateFromTask(OnExport);
        ExportCancelCommand = ReactiveCommand.Create(() => _exportCts?.Cancel());
    }

    #region Import options and state

    /// <summary>
    /// A new separator re-reads the file only when one is loaded and its extension does not fix the
    /// separator. The re-read rebuilds both mapping lists, which discards any edits made to them.
    /// </summary>
    public int IdxImportSeparator
    {
        get => ImportOption.IdxSeparator;
        set
        {
            ImportOption.IdxSeparator = value;
            OnPropertyChanged();
            if (HasFileLoaded && EnableImportSeparator)
                LoadFile(_filePath);
        }
    }

    public int IdxDestination
    {
        get => ImportOption.IdxDestination;
        set
        {
            ImportOption.IdxDestination = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(visibleRelink));
        }
    }

    public bool IsTryToRelinkByFileNameOnly
    {
        get => ImportOption.isTryToRelinkByFileNameOnly;
        set { ImportOption.isTryToRelinkByFileNameOnly = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Relinking applies when the file is merged into the records already in the database.
    /// </summary>
    public bool visibleRelink => IdxDestination <= 0;

    private string _ImportFileName = "Select File...";
    public string ImportFileName { get => _ImportFileName; set => SetProperty(ref _ImportFileName, value); }

    private string _SelectedFileInfo = "";
    public string SelectedFileInfo { get => _SelectedFileInfo; set => SetProperty(ref _SelectedFileInfo, value); }

    private bool _HasFileLoaded;
    public bool HasFileLoaded
    {
        get => _HasFileLoaded;
        set { SetProperty(ref _HasFileLoaded, value); OnPropertyChanged(nameof(IsImportEnabled)); }
    }

    private bool _IsImporting;
    public bool IsImporting
    {
        get => _IsImporting;
        set { SetProperty(ref _IsImporting, value); OnPropertyChanged(nameof(IsImportEnabled)); }
    }

    /// <summary>
    /// HasFileLoaded and IsImporting both raise a change of this property, so the import button
    /// follows both.
    /// </summary>
    public bool IsImportEnabled => HasFileLoaded && !IsImporting;

    private double _ImportProgress;
    public double ImportProgress { get => _ImportProgress; set => SetProperty(ref _ImportProgress, value); }

    private string _ProgressText = "";
    public string ProgressText { get => _ProgressText; set => SetProperty(ref _ProgressText, value); }

    /// <summary>
    /// .csv and .tsv files name their separator; only other files take the one chosen.
    /// </summary>
    private bool _EnableImportSeparator = true;
    public bool EnableImportSeparator { get => _EnableImportSeparator; set => SetProperty(ref _EnableImportSeparator, value); }

    private string _DetectedFormatMessage = "";
    public string DetectedFormatMessage { get => _DetectedFormatMessage; set => SetProperty(ref _DetectedFormatMessage, value); }

    private bool _ShowDetectedFormat;
    public bool ShowDetectedFormat { get => _ShowDetectedFormat; set => SetProperty(ref _ShowDetectedFormat, value); }

    public bool ShowGroupMappings => GroupMappings.Count > 0;

    #endregion

    #region Export options and state

    public int IdxFormat
    {
        get => ExportOption.IdxFormat;
        set
        {
            ExportOption.IdxFormat = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(enableExportSeparator));
            OnPropertyChanged(nameof(ShowExcelCompatibility));
        }
    }

    public int IdxExportSeparator
    {
        get => ExportOption.IdxSeparator;
        set { ExportOption.IdxSeparator = value; OnPropertyChanged(); }
    }

    public int IdxRecords
    {
        get => ExportOption.IdxRecords;
        set { ExportOption.IdxRecords = value; OnPropertyChanged(); }
    }

    public int IdxFields
    {
        get => ExportOption.IdxFields;
        set { ExportOption.IdxFields = value; OnPropertyChanged(); }
    }

    public bool IsIncludeMandatoryFields
    {
        get => ExportOption.IsIncludeMandatoryFields;
        set { ExportOption.IsIncludeMandatoryFields = value; OnPropertyChanged(); }
    }

    public bool IsExcelCompatibility
    {
        get => ExportOption.IsExcelCompatibility;
        set { ExportOption.IsExcelCompatibility = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// An out-of-range index falls back to .TSV, so the separator and quoting checks below always
    /// see a known format.
    /// </summary>
    private string ExportFormat => IdxFormat >= 0 && IdxFormat < FormatList.Length ? FormatList[IdxFormat] : ".TSV";

    /// <summary>
    /// .CSV and .TSV have their own separator; .TXT takes the one chosen.
    /// </summary>
    public bool enableExportSeparator => ExportFormat == ".TXT";

    public bool ShowExcelCompatibility => ExportFormat == ".CSV";

    private bool _IsExporting;
    public bool IsExporting { get => _IsExporting; set => SetProperty(ref _IsExporting, value); }

    private double _ExportProgress;
    public double ExportProgress { get => _ExportProgress; set => SetProperty(ref _ExportProgress, value); }

    #endregion

    /// <summary>
    /// Comma gives ',' and Semi Colon gives ';'. Anything else, including TAB or an out-of-range
    /// index, gives a tab.
    /// </summary>
    private static char SeparatorOf(int idx)
    {
        string name = idx >= 0 && idx < GeneralDataService.TextFileSeparators.Length ? GeneralDataService.TextFileSeparators[idx] : "TAB";
        return name switch
        {
            "Comma" => ',',
            "Semi Colon" => ';',
            _ => '\t'
        };
    }

    /// <summary>
    /// Only a file with a local path is loaded. A cancelled picker or a non-local file leaves the
    /// current state unchanged.
    /// </summary>
    private async Task OnSelectFile()
    {
        var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select a Text File to Import",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt", "*.csv", "*.tsv" } } }
        });
        string path = files?.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            LoadFile(path);
    }

    /// <summary>
    /// Reads the file: its first line names the columns. Each column is mapped to the record
    /// field of the same name; a column mapped to groups lists its group names for mapping.
    /// </summary>
    public void LoadFile(string path)
    {
        _filePath = path;
        // For example, data.CSV lowers to .csv, so the separator is a comma and the separator
        // choice is disabled; notes.txt uses the chosen separator.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        EnableImportSeparator = ext != ".csv" && ext != ".tsv";
        _fileSeparator = ext == ".csv" ? ',' : ext == ".tsv" ? '\t' : SeparatorOf(IdxImportSeparator);
        DetectedFormatMessage = EnableImportSeparator ? "" : "Detected " + (ext == ".csv" ? "CSV (Comma separated)" : "TSV (TAB separated)");
        ShowDetectedFormat = !EnableImportSeparator;

        // Blank and whitespace-only lines are dropped before the first line is taken as the
        // header, so a leading empty line does not become it. An empty file gives no header and no
        // rows.
        var lines = File.ReadAllLines(path).Where(x => x.Trim().Length > 0).ToList();
        _header = lines.Count > 0 ? SplitLine(lines[0], _fileSeparator).Select(x => x.Trim()).ToList() : new List<string>();
        _rows = lines.Skip(1).Select(x => SplitLine(x, _fileSeparator)).ToList();

        // Destinations are (none), then the key fields, then the editable fields not already
        // listed. One list instance is shared by every mapping.
        var destinations = new List<string> { NoField };
        destinations.AddRange(KeyFields);
        destinations.AddRange(GeneralDataService.EditableFields.Where(x => !destinations.Contains(x)));
        FieldMappings.Clear();
        foreach (string column in _header)
        {
            // Headers match case-insensitively. For example, "Path" maps to path and is enabled,
            // while a header that names no field maps to (none) and is disabled.
            string dest = destinations.FirstOrDefault(x => x.Equals(column, StringComparison.OrdinalIgnoreCase)) ?? NoField;
            FieldMappings.Add(new FieldMapping
            {
                SourceField = column,
                DestinationField = dest,
                IsEnabled = dest != NoField,
                AvailableDestinationFields = destinations
            });
        }
        // Not awaited, so group mappings fill in after LoadFile returns, once the group list has
        // been read.
        _ = BuildGroupMappings();

        ImportFileName = Path.GetFileName(path);
        SelectedFileInfo = $"{_rows.Count} Records, {_header.Count} Fields";
        HasFileLoaded = true;
    }

    // The group names found in the groups column, each mapped to the group of that name or, when
    // there is none, to a new group.
    private async Task BuildGroupMappings()
    {
        GroupMappings.Clear();
        // Group names are collected only if some enabled mapping targets groups, so this must run
        // after FieldMappings is rebuilt.
        int col = ColumnOf("groups");
        if (col >= 0)
        {
            var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
            var existing = provider == null ? new List<string>() : (await provider.OnGetGroupAllAsync()).Select(x => x.GroupName).ToList();
            var available = new List<string> { GroupMapping.NO_ASSIGNED_VALUE };
            available.AddRange(existing);
            // Rows too short for the column are skipped. Names that differ only in case count
            // once, keeping the first spelling seen.
            var names = _rows.Where(r => col < r.Count).SelectMany(r => SplitGroups(r[col])).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                // A group with the same name, ignoring case, becomes the target. Otherwise the
                // mapping is left unassigned and marked to create a new group; for example,
                // "Foley" with no such group will create "Foley" on import.
                string match = existing.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
                var mapping = new GroupMapping(name, match ?? GroupMapping.NO_ASSIGNED_VALUE) { AvailableDestinationGroups = available };
                mapping.CreateNewGroup = match == null;
                GroupMappings.Add(mapping);
            }
        }
        OnPropertyChanged(nameof(ShowGroupMappings));
    }

    /// <summary>
    /// A cell may hold several names separated by commas or semicolons. For example, "Doors; Wood,,
    /// Foley" gives Doors, Wood and Foley, and null gives none.
    /// </summary>
    private static IEnumerable<string> SplitGroups(string value)
    {
        return (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);
    }

    // The column mapped to this field, or -1.
    private int ColumnOf(string field)
    {
        // Only enabled mappings count, and if several target the field, the first one wins.
        var mapping = FieldMappings.FirstOrDefault(x => x.IsEnabled && x.DestinationField == field);
        return mapping == null ? -1 : _header.IndexOf(mapping.SourceField);
    }

    /// <summary>
    /// Splits one line; a value in double quotes may hold the separator, and "" in it is a quote.
    /// </summary>
    public static List<string> SplitLine(string line, char separator)
    {
        // A quote opens a quoted value only at the start of a value; anywhere else it is kept as
        // text. With ',', a,"b,c","d""e" yields a, then b,c, then d"e. Values are not trimmed. The
        // last value is always added, so an empty line gives one empty value and a trailing
        // separator gives an empty value at the end.
        var values = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"' && current.Length == 0) quoted = true;
            else if (c == separator) { values.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        values.Add(current.ToString());
        return values;
    }

    private static string FullPathOf(Sound sound)
    {
        // On macOS the stored path is the full path. Elsewhere it is folder and file name joined,
        // with null parts treated as empty.
        return Utils.IsMacOS() ? sound.path : Path.Combine(sound.folder ?? "", sound.filename ?? "");
    }

    /// <summary>
    /// Writes the mapped values of each row into the record it names, then the group names into
    /// the mapped groups. Returns the number of records updated.
    /// </summary>
    public async Task<int> Import()
    {
        var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
        // With no database or no loaded file, 0 is returned before any progress state changes.
        if (provider == null || !HasFileLoaded)
            return 0;
        IsImporting = true;
        ImportProgress = 0;
        ProgressText = "Importing ...";
        int updated = 0;
        try
        {
            var all = await provider.OnGetAllRecords();
            // Each record can be found by its joined full path and by its stored path, ignoring
            // case. TryAdd keeps the first record when two share a key.
            var byPath = new Dictionary<string, Sound>(StringComparer.OrdinalIgnoreCase);
            foreach (var sound in all)
            {
                byPath.TryAdd(FullPathOf(sound) ?? "", sound);
                // The export writes the stored path, so a path column read back finds its row by it too.
                if (!string.IsNullOrEmpty(sound.path))
                    byPath.TryAdd(sound.path, sound);
            }
            // Used for relinking: the first record for each file name, ignoring case.
            var byName = all.GroupBy(x => x.filename ?? "", StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            // Key columns are found through their mappings, not by header text, and -1 means the
            // field is not mapped.
            int colPath = ColumnOf("path"), colFolder = ColumnOf("folder"), colName = ColumnOf("filename"), colGroups = ColumnOf("groups");
            // Writes are the enabled mappings except (none), groups and the key fields, each
            // paired with its column index. A source column missing from the header is dropped.
            var writes = FieldMappings.Where(x => x.IsEnabled && x.DestinationField != NoField && x.DestinationField != "groups" && !KeyFields.Contains(x.DestinationField))
                .Select(x => (col: _header.IndexOf(x.SourceField), field: x.DestinationField)).Where(x => x.col >= 0).ToList();

            var changed = new List<Sound>();
            var groupSounds = new Dictionary<string, List<long?>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // A missing cell, from a short row or an unmapped column of -1, reads as an empty
                // string.
                string Cell(int col) => col >= 0 && col < row.Count ? row[col] : "";
                Sound sound = null;
                // The path column is used if it is mapped; otherwise folder and file name are
                // joined when both are mapped. If neither applies the path is empty, and only
                // relinking by name can find the record.
                string fullPath = colPath >= 0 ? Cell(colPath) : colFolder >= 0 && colName >= 0 ? Path.Combine(Cell(colFolder), Cell(colName)) : "";
                if (fullPath.Length > 0)
                    byPath.TryGetValue(fullPath, out sound);
                if (sound == null && IsTryToRelinkByFileNameOnly)
                {
                    // Relinking uses the filename column, or else the last part of the row's path;
                    // for example, /sfx/door.wav gives door.wav.
                    string name = colName >= 0 ? Cell(colName) : Path.GetFileName(fullPath);
                    byName.TryGetValue(name, out sound);
                }
                if (sound != null)
                {
                    // Every mapped cell is passed to the record, empty ones included.
                    foreach (var (col, field) in writes)
                        sound.SetValue(field, Cell(col));
                    // A record matched by several rows is added once for each row.
                    changed.Add(sound);
                    // Record ids are gathered under each group name and applied to groups only
                    // after all records are saved.
                    foreach (string group in SplitGroups(Cell(colGroups)))
                    {
                        if (!groupSounds.TryGetValue(group, out var ids))
                            groupSounds[group] = ids = new List<long?>();
                        ids.Add(sound.id);
                    }
                }
                // Progress is a percentage of rows; for example, row 50 of 200 gives 25.
                ImportProgress = (i + 1) * 100.0 / _rows.Count;
            }
            if (changed.Count > 0)
                await provider.OnUpdateSounds(changed);
            // Set right after the save, so a failure while adding groups still reports the records
            // that were saved.
            updated = changed.Count;

            await ImportGroups(provider, groupSounds);
            ProgressText = $"Updated {updated} of {_rows.Count} Records";
            Utils.SetMark($"Text File Import: {updated} Records Updated", true);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Text File Import: " + ex.Message);
            ProgressText = "Import failed: " + ex.Message;
        }
        finally
        {
            IsImporting = false;
        }
        return updated;
    }

    /// <summary>
    /// Handles each enabled group mapping whose source name appeared in the imported rows. It looks
    /// for the destination group; if none is found and creation is on, it adds a group named after
    /// the source and takes that. The records are then added to the group, and the group tree is
    /// re-read on the UI thread.
    /// </summary>
    private async Task ImportGroups(elvezo.Database.IDBProvider provider, Dictionary<string, List<long?>> groupSounds)
    {
        if (groupSounds.Count == 0)
            return;
        var groups = (await provider.OnGetGroupAllAsync()).ToList();
        foreach (GroupMapping mapping in GroupMappings.Where(x => x.IsEnabled))
        {
            if (!groupSounds.TryGetValue(mapping.SourceGroupName, out var ids))
                continue;
            // Exact, case-sensitive match on the destination name.
            Group group = groups.FirstOrDefault(x => x.GroupName == mapping.DestinationGroupName);
            if (group == null && mapping.CreateNewGroup)
            {
                await provider.OnAddGroup(new Group { GroupName = mapping.SourceGroupName, Color = 0, isDimmed = 0 });
                // The list is re-read so the new group's id can be taken from it.
                groups = (await provider.OnGetGroupAllAsync()).ToList();
                group = groups.FirstOrDefault(x => x.GroupName == mapping.SourceGroupName);
            }
            if (group != null)
                await provider.AddFilesToGroup(group.idGroup, ids.ToArray());
        }
        Dispatcher.UIThread.Post(() => NodeTreeViewModel.Instance?.ReadGroups());
    }

    private async Task OnExport()
    {
        // The extension comes from the format; for example, .CSV gives .csv and the suggested name
        // export.csv.
        string ext = ExportFormat.ToLowerInvariant();
        var file = await MainWindow.Instance.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export to Text File",
            DefaultExtension = ext,
            SuggestedFileName = "export" + ext
        });
        string path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            await Export(path);
    }

    // The fields the export writes, in order.
    private List<string> ExportFields()
    {
        // Candidate fields are Sound's public properties of string or value type. Any chosen name
        // not among them is dropped below.
        var soundFields = typeof(Sound).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsValueType)
            .Select(p => p.Name).ToList();
        // An out-of-range index means All Fields.
        string choice = IdxFields >= 0 && IdxFields < ExportFieldList.Length ? ExportFieldList[IdxFields] : "All Fields";
        IEnumerable<string> fields = choice switch
        {
            "Results List Shown" => elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Where(x => x.IsVisible).OrderBy(x => x.DisplayIndex).Select(x => x.Name),
            "Details Panel (User Defined)" => elvezoOptions.Instance.DetailsPanelOption.UserDefinedFields.Where(x => x.IsVisible).Select(x => x.Name),
            _ => soundFields
        };
        // Keeps the chosen order while dropping unknown names and duplicates.
        var result = fields.Where(soundFields.Contains).Distinct().ToList();
        // With mandatory fields on, filename, folder and path go first in that order, whether or
        // not they were chosen.
        if (IsIncludeMandatoryFields)
        {
            result.RemoveAll(KeyFields.Contains);
            result.InsertRange(0, KeyFields);
        }
        return result;
    }

    /// <summary>
    /// Writes the chosen records and fields to path, one header line first. Returns the number of
    /// records written; a cancelled export removes the file.
    /// </summary>
    public async Task<int> Export(string path)
    {
        _exportCts = new CancellationTokenSource();
        var token = _exportCts.Token;
        IsExporting = true;
        ExportProgress = 0;
        ProgressText = "Exporting ...";
        int written = 0;
        try
        {
            List<Sound> records;
            // Index 1 exports every record in the database. Any other index exports the records
            // currently in the results list.
            if (IdxRecords == 1)
            {
                var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
                records = provider == null ? new List<Sound>() : (await provider.OnGetAllRecords()).ToList();
            }
            else
            {
                records = (ResultsViewModel.Instance?.SoundTable ?? new ObservableCollection<SoundViewModel>()).Select(x => x.Model).Where(x => x != null).ToList();
            }
            var fields = ExportFields();
            // .CSV uses a comma, .TSV a tab, and .TXT the separator chosen.
            char separator = ExportFormat == ".CSV" ? ',' : ExportFormat == ".TSV" ? '\t' : SeparatorOf(IdxExportSeparator);
            // Comma files and Excel compatibility quote every value. Otherwise only values holding
            // the separator or a quote are quoted.
            bool quote = separator == ',' || IsExcelCompatibility;

            // Line breaks become spaces so each record stays on one line. Quotes are doubled
            // inside quotes; for example, 5" door becomes "5"" door".
            string Format(object value)
            {
                string text = value?.ToString() ?? "";
                text = text.Replace("\r", " ").Replace("\n", " ");
                if (quote || text.Contains(separator) || text.Contains('"'))
                    text = "\"" + text.Replace("\"", "\"\"") + "\"";
                return text;
            }

            // The file is overwritten, and Excel compatibility adds the UTF-8 byte order mark.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(IsExcelCompatibility)))
            {
                await writer.WriteLineAsync(string.Join(separator, fields.Select(Format)));
                foreach (Sound sound in records)
                {
                    // Checked before each record, so a cancel stops at the next record and the
                    // partial file is deleted below.
                    token.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync(string.Join(separator, fields.Select(f => Format(sound.GetValue(f)))));
                    written++;
                    // For example, 30 of 120 records written gives 25.
                    ExportProgress = written * 100.0 / records.Count;
                }
            }
            ProgressText = $"Exported {written} Records";
            Utils.SetMark($"Text File Export: {written} Records", true);
        }
        catch (OperationCanceledException)
        {
            // The writer is already disposed here, so the partial file can be deleted. The count
            // returned is 0.
            File.Delete(path);
            ProgressText = "Export cancelled";
            written = 0;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Text File Export: " + ex.Message);
            ProgressText = "Export failed: " + ex.Message;
        }
        finally
        {
            IsExporting = false;
        }
        return written;
    }
}
