/*
 * Presents the remapping rules held in elvezoOptions' ReMappingOption as a list of item view
 * models, with commands to add a blank rule and to scan for orphaned locations.
 * RefreshReMappingItem rebuilds the shown list from the stored rules, numbers each visible row and
 * makes sure at least one row exists. OnTryToFix checks edit permission and runs
 * AutoRemappingService's scan on the task pool. On the main thread it then builds a suggestion
 * text and asks the user. Accepted rules go to the front of the stored list, and the list is
 * refreshed.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Services;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Input;

namespace elvezo.ViewModels.Options;

public class ReMappingOptionViewModel : ReactiveObject
{
    /// <summary>
    /// Created on first read of Instance. The constructor is public, so other instances can still
    /// be made directly.
    /// </summary>
    private static ReMappingOptionViewModel _Inst = null;
    public static ReMappingOptionViewModel Instance
    {
        get
        {
            if (_Inst == null)
            {
                _Inst = new ReMappingOptionViewModel();
            }
            return _Inst;
        }
    }

    /// <summary>
    /// The cloned-drive option is shown on every platform except macOS.
    /// </summary>
    public bool IsVisibleClonnedDrive => !Utils.IsMacOS();

    private ObservableCollection<ReMappingItemViewModel> _ReMappingItems
        = new ObservableCollection<ReMappingItemViewModel>();
    public ObservableCollection<ReMappingItemViewModel> ReMappingItems
    {
        get => _ReMappingItems;
        set => this.RaiseAndSetIfChanged(ref _ReMappingItems, value);
    }

    public ICommand AddReMappingItemCommand { get; }
    public ICommand TryToFixCommand { get; }

    /// <summary>
    /// The list is built before the commands exist, so constructing this reads
    /// elvezoOptions.Instance at once.
    /// </summary>
    public ReMappingOptionViewModel()
    {
        RefreshReMappingItem();
        AddReMappingItemCommand = ReactiveCommand.Create(OnAddReMappingItem);
        TryToFixCommand = ReactiveCommand.Create(OnTryToFix);
    }

    private void OnTryToFix()
    {
        // A denied user gets a warning, and the method returns before any wait dialog is shown.
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.EditOptions))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.EditOptions);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        MainWindowViewModel.Instance.ShowWaitDialog("Scanning Missing Files...", "Please Wait....");
        // The scan runs off the UI thread. Every UI step in its callback is scheduled back onto
        // the main thread.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, ()=>{
            AutoRemappingService.GetFolderInfoForRemappingFromDB((folderInfos, driveInfos)=>{
                Scheduler.Schedule(RxApp.MainThreadScheduler, ()=>{
                    // The wait dialog is hidden before either outcome, the info message or the
                    // suggestion prompt.
                    MainWindowViewModel.Instance.HideWaitDialog();
                });

                if (folderInfos.Count == 0 && driveInfos.Count == 0)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, ()=>{
                        Utils.ShowInfoMessage(LogEventType.Info, "Remapping Scan Completed:", "No orphaned drives or volumes found.");
                    });
                    return;
                }
                
                Scheduler.Schedule(RxApp.MainThreadScheduler, async()=>{
                    string c = "Orphaned Drive on left To Suggested new Location on the right: ";
                    Dictionary<string, string> folderDriveLetters = new Dictionary<string, string>();
                    foreach (var item in folderInfos)
                    {
                        string driveLetter = "UnKnown";
                        // The pattern takes the digits between '<' and '>', allowing an optional
                        // '-' and ':'. For example, "<-1234:>" yields "1234", which is looked up
                        // as a volume serial. If nothing matches, the target stays "UnKnown".
                        Match match = Regex.Match(item, @"<-?(\d+):?>:?:?");
                        if (match.Success && match.Groups.Count > 1)
                        {
                            Group serial = match.Groups[1];
                            MountedVolume? vol = GetDriveInfo(serial.Value);
                            if (vol != null)
                            {
                                driveLetter = vol.Drive;
                            }
                        }
                        c += Environment.NewLine + item + "  To  '" + driveLetter + "'";
                        // Dictionary.Add throws on a duplicate key, so folder entries and each
                        // drive tuple's Item1 must all be distinct.
                        folderDriveLetters.Add(item, driveLetter);
                    }
                    foreach (var item in driveInfos)
                    {
                        c += Environment.NewLine + "'" + item.Item1 + "' To '" + item.Item2 + "'";
                        folderDriveLetters.Add(item.Item1, item.Item2);                   
                    }

                    // Only the Primary dialog result applies the suggestions. Any other answer
                    // discards them.
                    var answer = await Utils.ShowQuestion("These are suggested Remapping Rules to add:", c);
                    if (answer == ContentDialogResult.Primary)
                    {
                        foreach (var item in folderDriveLetters.Keys)
                        {
                            var fromText = item;
                            // An unresolved drive becomes a rule with an empty target rather than
                            // the literal "UnKnown".
                            var toText = folderDriveLetters[item] == "UnKnown" ? "" : folderDriveLetters[item];
                            // A suggestion is skipped when a stored rule already has the same From
                            // and To pair.
                            var rule = elvezoOptions.Instance.ReMappingOption.ReMappingItems
                                    .Where(x => x.FromText == fromText && x.ToText == toText)
                                    .FirstOrDefault();
                            if (rule == null)
                            {
                                // New rules go ahead of existing ones. Because each one is
                                // inserted at index 0, later keys end up before earlier ones: keys
                                // A then B added to [X] give [B, A, X].
                                if (elvezoOptions.Instance.ReMappingOption.ReMappingItems.Count == 0)
                                {
                                    elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(new ReMappingItem()
                                    {
                                        FromText = fromText,
                                        ToText = toText,
                                        IsChecked = true
                                    });
                                }
                                else
                                {
                                    elvezoOptions.Instance.ReMappingOption.ReMappingItems.Insert(0, new ReMappingItem()
                                    {
                                        FromText = fromText,
                                        ToText = toText,
                                        IsChecked = true
                                    });
                                }
                            }
                        }
                        // Rebuilds the rows so the new rules appear with fresh numbering.
                        RefreshReMappingItem();
                    }
                });
            });
        });
    }

    public void RefreshReMappingItem()
    {
        // The shown rows are always rebuilt from scratch from the stored rules.
        ReMappingItems.Clear();
        // An empty store is seeded with one blank checked rule, so the UI always has a row to
        // edit.
        if (elvezoOptions.Instance.ReMappingOption.ReMappingItems.Count == 0)
        {
            var rule = new ReMappingItem()
            {
                IsChecked = true,
                FromText = "",
                ToText = ""
            };
            elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(rule);
            ReMappingItems.Add(new ReMappingItemViewModel(rule) { OnContentText = "#1 Engaged" });
            return;
        }
        var i = 1;
        var items = elvezoOptions.Instance.ReMappingOption.ReMappingItems.ToList();
        // A single stored rule is shown even when both of its texts are empty.
        if (items.Count == 1)
        {
            ReMappingItems.Add(new ReMappingItemViewModel(items[0]) { OnContentText = "#1 Engaged" });
            return;
        }
        // With more than one stored rule, rules whose From and To are both empty are hidden but
        // kept in storage. Numbering counts only shown rows: [blank, A, B] shows "#1" for A and
        // "#2" for B.
        foreach (var item in items)
        {
            if (!string.IsNullOrEmpty(item.FromText) || !string.IsNullOrEmpty(item.ToText))
            {
                ReMappingItems.Add(new ReMappingItemViewModel(item) { OnContentText = $"#{i++} Engaged" });
            }
        }
        // If every stored rule was blank, the store is cut down to one blank rule and that rule is
        // shown.
        if (ReMappingItems.Count == 0)
        {
            var rule = new ReMappingItem()
            {
                IsChecked = true,
                FromText = "",
                ToText = ""
            };
            elvezoOptions.Instance.ReMappingOption.ReMappingItems.Clear();
            elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(rule);
            ReMappingItems.Add(new ReMappingItemViewModel(rule) { OnContentText = "#1 Engaged" });
        }
    }

    private void OnAddReMappingItem()
    {
        // The number comes from the shown row count. This can be lower than the stored count when
        // blank rules are hidden.
        var count = ReMappingItems.Count;
        var rule = new ReMappingItem()
        {
            IsChecked = true,
            FromText = "",
            ToText = ""
        };
        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(rule);
        ReMappingItems.Add(new ReMappingItemViewModel(rule) { OnContentText = $"#{count + 1} Engaged" });
    }

    /// <summary>
    /// Fetches the mounted volumes on every call and returns the first one whose Serial matches
    /// exactly, or null if none does.
    /// </summary>
    private MountedVolume? GetDriveInfo(string serial)
    {
        List<MountedVolume> volumes = GeneralDataService.GetMountedVolumes();
        foreach (var item in volumes)
        {
            if (item.Serial == serial)
                return item;
        }
        return null;
    }
}
