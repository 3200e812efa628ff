/*
 * Backs the remapping options page by keeping ReMappingItems, a list of ReMappingItemViewModel
 * rows labelled "#n Engaged", in step with the persisted list at
 * elvezoOptions.Instance.ReMappingOption.ReMappingItems. RefreshReMappingItem rebuilds every row
 * from that persisted list, and OnAddReMappingItem appends one blank rule to both lists.
 * OnTryToFix checks permission and shows a wait dialog. It then runs AutoRemappingService on the
 * task pool, lists the suggested rules on the UI thread, and after confirmation inserts the new
 * ones into the persisted list and rebuilds the rows. Both lists hold the same ReMappingItem
 * objects, so edits made in a row change the stored options directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;
using System.Windows.Input;
using elvezo.Model;
using elvezo.Models;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Services;
using elvezo.Helper;
using Environment= System.Environment;
using ReactiveUI;
using FluentAvalonia.UI.Controls;

namespace elvezo.ViewModels.Options;
public class ReMappingOptionViewModel : ReactiveObject
{



    /// <summary>
    /// Created on first read of Instance; because the constructor is public, other instances can
    /// also be made directly.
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
    /// True everywhere except macOS, where the cloned-drive control is hidden.
    /// </summary>
    public bool IsVisibleClonnedDrive
    {
        get
        {
            return !Utils.IsMacOS();
        }
    }

    public ObservableCollection<ReMappingItemViewModel> ReMappingItems
    {
        get => _ReMappingItems;
        set => this.RaiseAndSetIfChanged(ref _ReMappingItems, value);
    }
    private ObservableCollection<ReMappingItemViewModel> _ReMappingItems = new ObservableCollection<ReMappingItemViewModel>();




    /// <summary>
    /// Raised only by RefreshReMappingItem when called with scrollToBottom set; a listening view
    /// handles the scrolling.
    /// </summary>
    public event Action ScrollToBottomRequested;
    public ICommand AddReMappingItemCommand { get; }
    public ICommand TryToFixCommand { get; }
    public ReMappingOptionViewModel()
    {

        // Rows are loaded before the commands exist, so the page opens already filled from the
        // stored options.
        RefreshReMappingItem();
        AddReMappingItemCommand = ReactiveCommand.Create(OnAddReMappingItem);
        TryToFixCommand = ReactiveCommand.Create(OnTryToFix);
    }




    private void OnTryToFix()
    {
        // Scanning is gated on the CreateWorkspace permission; without it a warning is shown and
        // nothing else runs.
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateWorkspace))
        {
            var denyMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateWorkspace);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", denyMessage);
            return;
        }

        MainWindowViewModel.Instance.ShowWaitDialog("Scanning Missing Files...", "Please Wait....", false);
        // Code to be executed when the Remapping Scan Missing Files Button is clicked
        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            // The callback gets folder strings and suggested drive remaps; only its UI work is
            // sent to the main thread, while the rest runs on the callback's own thread.
            AutoRemappingService.GetFolderInfoForRemappingFromDB((folderInfos, driveInfos) =>
            {

                _ = RxApp.MainThreadScheduler.Schedule(() =>
                {
                    MainWindowViewModel.Instance.HideWaitDialog();
                    return;
                });



                if (folderInfos.Count == 0 && driveInfos.Count == 0)
                {
                    _ = RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Information, "Remapping Scan Completed:", "No orphaned drives or volumes found.");
                        return;
                    });
                }
                else
                {
                    _ = RxApp.MainThreadScheduler.Schedule(async () =>
                    {
                        string message = "Orphaned Drive on left To Suggested new Location on the right: ";
                        Dictionary<string, string> folderDriveLetters = new Dictionary<string, string>();
                        foreach (var folderInfo in folderInfos)
                        {
                            string driveLetter = "UnKnown";

                            // Takes the digits between angle brackets, with an optional leading
                            // '-' or trailing ':'; for example "<1234>" or "<-1234:>" yields
                            // "1234", which GetDriveInfo then matches against mounted volume
                            // serials.
                            Match match = Regex.Match(folderInfo, @"<-?(\d+):?>:?:?");
                            if (match.Success && match.Groups.Count > 1)
                            {
                                Group group = match.Groups[1];
                                var driveInfo = GetDriveInfo(group.Value);
                                if (driveInfo != null)
                                {
                                    driveLetter = driveInfo.Drive;
                                }
                            }
                            message += Environment.NewLine + folderInfo + "  To  '" + driveLetter + "'";
                            // Dictionary.Add throws on a repeated key, so every folder string and
                            // SerialOrVolumeName in one scan must be distinct.
                            folderDriveLetters.Add(folderInfo, driveLetter);
                        }
                        foreach (var driveInfo in driveInfos)
                        {
                            message += Environment.NewLine + "'" + driveInfo.SerialOrVolumeName + "' To '" + driveInfo.NewLocation + "'";
                            folderDriveLetters.Add(driveInfo.SerialOrVolumeName, driveInfo.NewLocation);
                        }

                        var result = await Utils.ShowQuestion("These are suggested Remapping Rules to add:", message);
                        if (result == ContentDialogResult.Primary)
                        {
                            foreach (var kvp in folderDriveLetters)
                            {
                                string fromText = kvp.Key;
                                // The "UnKnown" placeholder is stored as an empty target, so the
                                // user has to fill in the destination.
                                string toText = kvp.Value == "UnKnown" ? "" : kvp.Value;


                                // A suggestion is skipped only if the exact From/To pair already
                                // exists; the same From with a different To is still added.
                                var existingItem = elvezoOptions.Instance.ReMappingOption.ReMappingItems.Where(x => x.FromText == fromText && x.ToText == toText).FirstOrDefault();
                                if (existingItem == null)
                                {
                                    // Add new item at the first to the ReMappingItems list
                                    if (elvezoOptions.Instance.ReMappingOption.ReMappingItems.Count == 0)
                                    {
                                        // Both branches place the item at the front, so confirmed
                                        // suggestions end up in reverse dialog order: A then B
                                        // gives B, A, followed by the older rules.
                                        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(new ReMappingItem
                                        {
                                            FromText = fromText,
                                            ToText = toText,
                                            IsChecked = true
                                        });
                                    }
                                    else
                                    {
                                        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Insert(0, new ReMappingItem
                                        {
                                            FromText = fromText,
                                            ToText = toText,
                                            IsChecked = true
                                        });
                                    }
                                }
                            }



                            // Rebuilding renumbers every row so the labels match the new order.
                            RefreshReMappingItem();
                        }
                    });
                }
            });

        });
    }

    public void RefreshReMappingItem(bool scrollToBottom = false)
    {
        // The existing rows are dropped and recreated from the persisted list, which is the source
        // of truth.
        ReMappingItems.Clear();

        // This is the stored list itself, so the cleanup and placeholder below change the saved
        // options too.
        List<ReMappingItem> itemsToLoad = elvezoOptions.Instance.ReMappingOption.ReMappingItems;

        // Remove all items that are empty
        itemsToLoad.RemoveAll(item => string.IsNullOrEmpty(item.FromText) && string.IsNullOrEmpty(item.ToText));
        // If nothing is left, one blank enabled rule is stored and shown, so the page always has
        // at least one editable row.
        if (itemsToLoad.Count == 0)
        {
            ReMappingItem newItem = new ReMappingItem
            {
                IsChecked = true,
                FromText = "",
                ToText = ""
            };
            itemsToLoad.Add(newItem);

            ReMappingItems.Add(new ReMappingItemViewModel(newItem)
            {
                OnContentText = "#1 Engaged"
            });
        }
        else
        {
            // Labels are 1-based and follow list order: the third stored rule shows "#3 Engaged".
            int index = 1;
            foreach (ReMappingItem mapping in itemsToLoad)
            {
                ReMappingItems.Add(new ReMappingItemViewModel(mapping)
                {
                    OnContentText = $"#{index} Engaged",
                });
                index++;
            }
        }

        if (scrollToBottom)
        {
            ScrollToBottomRequested?.Invoke();
        }
    }
    private void OnAddReMappingItem()
    {
        // The count is read before adding, so with 3 rows the new one is labelled "#4 Engaged".
        int existingItemsCount = ReMappingItems.Count;
        ReMappingItem newItem = new ReMappingItem
        {
            IsChecked = true,
            FromText = "",
            ToText = ""
        };
        // The rule is appended to the persisted list and to the rows without running a refresh, so
        // both lists keep the same order.
        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(newItem);

        ReMappingItems.Add(new ReMappingItemViewModel(newItem)
        {
            OnContentText = $"#{existingItemsCount + 1} Engaged"
        });
    }

    /// <summary>
    /// Reads the mounted volumes again on every call and returns the first one whose Serial equals
    /// the text exactly, or null if none does.
    /// </summary>
    private MountedVolume GetDriveInfo(string serial)
    {

        var mountedVolumes = GeneralDataService.GetMountedVolumes();

        foreach (var driveInfo in mountedVolumes)
        {
            if (driveInfo.Serial == serial)
            {
                return driveInfo;
            }
        }

        return null;
    }
}
