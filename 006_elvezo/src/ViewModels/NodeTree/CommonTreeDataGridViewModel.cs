/*
 * Backs a node-browser tree: it holds the top-level items in an observable collection and shows
 * them through a hierarchical tree data grid source. Row selection flows from the grid's
 * RowSelection handlers into the SelectedItem setter. That setter dispatches on the item's type to
 * searches in ResultsViewModel, to sound playback, to license notices or to transfer-path changes,
 * then deselects items that do not stay selected. Pointer commands track the hovered node and
 * start drags of import and collection rows as text ids, and the key handler steps through visible
 * collection rows. Helpers build SoundViewModel objects from collection files and history sounds.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using elvezo.FileImport;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Interface;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.ViewModels.NodeTree;

/// <summary>
/// Derives from the docking Tool type, so it can be hosted as a dockable tool pane. Each
/// constructor runs Init before publishing itself through Instance.
/// </summary>
public class CommonTreeDataGridViewModel : Tool
{
    // Static field to hold the singleton instance
    public static CommonTreeDataGridViewModel Instance;

    public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }

    /// <summary>
    /// Init replaces this collection, and the grid source is built over the replacement, so Items,
    /// Clear, Add, Insert and Remove all act on the same collection the grid shows.
    /// </summary>
    private ObservableCollection<IChildItemBase> _data = new ObservableCollection<IChildItemBase>();
    public ObservableCollection<IChildItemBase> Items => _data;

    /// <summary>
    /// Created in Init with a single expander column. Its RowSelection allows multiple rows and
    /// feeds the SelectedItem setter through two SelectionChanged handlers.
    /// </summary>
    public HierarchicalTreeDataGridSource<IChildItemBase> NodeTreeData { get; set; }

    /// <summary>
    /// Receives every non-null value given to SelectedItem and is not cleared when SelectedItem is
    /// reset to null, so it still holds the last clicked node after a deselect.
    /// </summary>
    public IChildItemBase PrevSelectedItem;

    public ICommand PointerPressedCommand { get; set; }
    public ICommand PointerReleasedCommand { get; set; }
    public ICommand PointerMovedCommand { get; set; }
    public ICommand PointerExitedCommand { get; set; }
    public ICommand KeyDownCommand { get; set; }
    /// <summary>
    /// Guards DoDND against starting a second drag while one is running. Pointer release, pointer
    /// exit and the end of DoDND all clear it.
    /// </summary>
    public bool IsDragging;
    private object _dragSourceDataContext;
    private Visual _dragSourceVisual;
    /// <summary>
    /// Sentinel meaning "no left press recorded". No real pointer position is negative infinity, so
    /// an equality check against it tells whether a press is pending.
    /// </summary>
    private static readonly Point s_InvalidPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);
    /// <summary>
    /// Position of the left press that may turn into a drag, relative to the top level.
    /// OnPointerPressed sets it and ResetDragState puts it back to the sentinel.
    /// </summary>
    private Point _leftDownPos = s_InvalidPoint;

    private MyTemplateColumn<IChildItemBase> _myTemplateColumn;

    /// <summary>
    /// Set by OnKeyDown only while it moves the row selection with Up/Down. The setter reads it and
    /// clears it, so a collection item reached by the keyboard is highlighted without its click
    /// action running.
    /// </summary>
    private bool _isKeyboardNavigation;
    private IChildItemBase _SelectedItem;
    /// <summary>
    /// Central dispatcher for the tree: assigning a node runs that node's action. Every selection
    /// path leads here: the first SelectionChanged handler, the keyboard navigation and the
    /// clearing done below.
    /// </summary>
    public IChildItemBase SelectedItem
    {
        get => _SelectedItem;
        set
        {
            // Notifies before the null check, so clearing the selection still raises the change,
            // and the null pass ends right after it.
            this.SetProperty(ref _SelectedItem, value);

            if (value == null)
                return;

            PrevSelectedItem = value;

            // Cleared on every non-null selection. Only the PSE branches below set it again, so
            // any other click drops the pending PSE item.
            ResultsViewModel.Instance.PSENextSearchItem = null;
            // Ctrl or Cmd + click adds the node to the search block instead of running its normal
            // click action. The type branches are skipped, but the deselect at the end still
            // applies.
            if (Utils.IsCtrlOrCMDKeyDown())
            {
                // Any item in NodeTree can be put into the SearchBlock...
                value.PutIntoSearchBlock();
                // Update parent NodeTree Browser search block icon color to show item has been added...
                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks == true)
                {
                    // Waits 300 ms on the task pool and then runs the search on the main thread,
                    // so the search starts after this setter and the block update have finished.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        await Task.Delay(300);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                        });
                    });
                }
                // See if the CPMarketPlace needs to be EXPLODED...
                if (value is CloudPackItem cloudPackItem1)
                {
                    // A CloudPackItem whose Model is null has not been expanded yet. Executing its
                    // AddRemoveCommand does that right away, so the user does not also have to
                    // press the + icon.
                    if (cloudPackItem1.Model is null)
                    {
                        // This CloudPack has NOT been exploded previously...(Lazily explode it...)
                        // Add right away with a click instead of the having to press the + icon after clicking as well...
                        cloudPackItem1.AddRemoveCommand.Execute(null);
                    }
                }
            }
            else
            {
                // The flag is consumed here, whatever the item type. For collection items the
                // early return skips both the action and the deselect at the end, so arrow keys
                // only move the highlight.
                if (_isKeyboardNavigation)
                {
                    _isKeyboardNavigation = false;
                    if (value is CollectionRoot || value is CollectionFolderItem || value is CollectionFileItem)
                    {
                        return;
                    }
                }

                // Each branch hands the node to its handler. The OnClick handlers are async void,
                // so this setter goes on to the deselect at the end before their searches finish.
                if (value is GroupItem)
                {
                    OnClickGroupItem(value as GroupItem);
                }


                else if (value is ImportItem)
                {
                    OnClickImportItem(value as ImportItem);
                }


                else if (value is ImportFolder)
                {
                    OnClickImportFolderItem(value as ImportFolder);
                }


                else if (value is CloudPackItem)
                {
                    //If the License is FREE and the MaintenanceEndDate is in the past, do NOT allow any CPM streaming...
                    var lic = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                    // Once maintenance has ended, a FreeLicense gets an upgrade prompt and any
                    // other license gets an extend prompt. In both cases the pack is neither
                    // searched nor expanded.
                    if (lic != null && lic.IsMaintenaceEnded() == true)
                    {
                        if (lic is FreeLicense)
                        { 
                        // Notify with message...
                        Utils.ShowInfoMessageWithAction(LogEventType.WARNING, "CloudPack Streaming Ended:",
                            "Sorry... Your Days of Streaming FREE CloudPacks has ended. 'Upgrade' to a premium version to continue using them.",
                            "Unlock elvezo Premium",
                            false, 0, true, false,
                            () => { Utils.OpenUrl("https://store.example/unlock/"); },null);
                        }
                        else 
                        {
                        // Notify with message...
                        Utils.ShowInfoMessageWithAction(LogEventType.WARNING,"CloudPack Streaming Ended:",
                            "Sorry... FREE CloudPack Streaming requires an active maintenance period.  'Extend' it now to continue using them.",
                            "Extend License Now!",
                            false, 0, true, false,
                            () => { Utils.OpenUrl("https://store.example/my-account/my-licenses/"); },null);
                        }
                        
                        SelectedItem!.IsSelected = false; // Problem with keyboard when holding down to scroll up+down...100 msgs appear ie...
                        // Writes the backing field directly rather than going through the setter,
                        // so no second dispatch and no change notification happen. The return also
                        // skips the generic deselect, so RowSelection is not cleared here.
                        _SelectedItem = null;
                        
                        return;
                    }

                    var asSingleSoundModelHaha = value as CloudPackItem;
                    // A pack that already has a Model has been expanded, so clicking it searches
                    // its contents.
                    if (asSingleSoundModelHaha.Model != null)
                    {
                        OnClickCloudPackItem(value as CloudPackItem);
                    }
                    else
                    {
                        //CLS is from us...
                        if (asSingleSoundModelHaha.Id.ToLower().Contains("cml-000"))
                        {
                            CheckPermissionForCommunityLibrary();
                        }
                        //CPM is for users...
                        else if (asSingleSoundModelHaha.Id.ToLower().Contains("cpm-000"))
                        {
                            CheckPermissionForCloudPackMarketPlace();
                        }
                        else if ((asSingleSoundModelHaha.Model is null))
                        {
                            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                            {
                                await Task.Delay(300);
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    asSingleSoundModelHaha.AddRemoveCommand.Execute(null);
                                });
                            });
                        }
                    }
                }


                else if (value is StoreItem)
                {
                    //go pse
                    if (value is PSEItem)
                    {
                        // A PSEItem with children is searched; one without children calls OnLogin
                        // instead. The search also resets LocalRecordCount and records the item as
                        // PSENextSearchItem, replacing the null set above.
                        var item = value as PSEItem;
                        if (item.Children.Count > 0)
                        {
                            ResultsViewModel.Instance.LocalRecordCount = 0;
                            ResultsViewModel.Instance.PSENextSearchItem = item;
                            ResultsViewModel.Instance.DoPSESearch(item);
                        }
                        else
                        {
                            item.OnLogin();
                        }
                    }
                    else if (value is PSEChildItem)
                    {
                        // Child items always search, with the same LocalRecordCount reset and
                        // PSENextSearchItem update as their parent.
                        var item = value as PSEChildItem;
                        //PSE results now...
                        ResultsViewModel.Instance.LocalRecordCount = 0;
                        ResultsViewModel.Instance.PSENextSearchItem = item;
                        ResultsViewModel.Instance.DoPSEChildSearch(item);
                    }
                    //go ses
                    else if (value is SESItem)
                    {
                        var item = value as SESItem;
                        // SES items use the same children test as PSE items, but the search does
                        // not set PSENextSearchItem, so it stays null after the reset at the top
                        // of the setter.
                        if (item.Children.Count == 0)
                        {
                            item.OnLogin();
                        }
                        else
                        {
                            ResultsViewModel.Instance.LocalRecordCount = 0;
                            ResultsViewModel.Instance.DoSESSearch(item);
                        }
                    }
                    else if (value is SESChildItem)
                    {
                        var item = value as SESChildItem;
                        ResultsViewModel.Instance.LocalRecordCount = 0;
                        ResultsViewModel.Instance.DoSESChildSearch(item);
                    }
                    else
                    {
                        // Any other StoreItem subtype only shows this warning.
                        Utils.ShowInfoMessage(LogEventType.WARNING,"Browse Free PSE Sounds Issue:",
                            "Activate this Free PSE Sounds first to be able to view it.");
                    }

                }


                else if (value is UCSRoot)
                {
                    OnClickUCSRoot(value as UCSRoot);
                }


                else if (value is UCSItem)
                {
                    OnClickUCSItem(value as UCSItem);
                }

                else if (value is HistoryItem)
                {
                    // The details panel is filled from the stored HistoryItem.Sound, while the
                    // global selection receives a fresh copy built by
                    // ConvertSoundDataToSelectedRow. Any exception is only written to the deep
                    // log, so the click fails without a message.
                    try
                    {
                        var watch = Stopwatch.StartNew();
                        var w1 = Stopwatch.StartNew();

                        ResultsViewModel.Instance.FirstSearch();
                        w1.Stop();
                        w1.Restart();
                        
                        MainWindowViewModel.Instance.TabState = TabStateEnum.TAB_PLAYER;
                        w1.Stop();
                        w1.Restart();
                        
                        var sound = ConvertSoundDataToSelectedRow((value as HistoryItem).Sound);
                        w1.Stop();
                        w1.Restart();
                        
                        // Playback is stopped here, while the collection branch below only pauses.
                        SoundPlayer.Instance.Stop();
                        w1.Stop();
                        w1.Restart();
                        
                        ResultsViewModel.Instance.SelectedSound = null; // Need this to clear pinned masks...
                        w1.Stop();
                        w1.Restart();
                        
                        // The selection is replaced by a one-element list before
                        // dgdGlobalRowChanged is called with that same copy.
                        MainWindowViewModel.Instance.SelectedSounds = new List<SoundViewModel> { sound };
                        MainWindowViewModel.Instance.dgdGlobalRowChanged(sound);
                        w1.Stop();
                        w1.Restart();
                        
                        ResultsViewModel.Instance.FillDetailsPanel((value as HistoryItem).Sound);
                        w1.Stop();
                        watch.Stop();
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"Error playing HistoryItem: {ex.Message}\n{ex.StackTrace}");
                    }
                }


                else if (value is CollectionRoot)
                {
                    OnClickCollectionRoot(value as CollectionRoot);
                }


                else if (value is CollectionFolderItem)
                {
                    OnClickCollectionFolderItem(value as CollectionFolderItem);
                }


                else if (value is CollectionFileItem item)
                {
                    try
                    {
                        ResultsViewModel.Instance.FirstSearch();
                        SoundPlayer.Instance.Pause();

                        MainWindowViewModel.Instance.TabState = TabStateEnum.TAB_PLAYER;
                        var collectionItem = value as CollectionFileItem;

                        // When IsCloudPacks is 2, the sound is resolved on the task pool and the
                        // UI is updated later on the main thread. Any other value builds the sound
                        // from the item's stored metadata at once.
                        if (collectionItem.IsCloudPacks == 2)
                        {
                            // Load waveforms off-UI (downloading) and apply on main thread...
                            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                            {
                                // SVM caches the resolved sound on the item, so only the first
                                // click decrypts the ids and queries the library.
                                var cloudSound = collectionItem.SVM;
                                if (cloudSound == null)
                                {
                                    // Both ids are decrypted with the current LoginId. A result
                                    // that is empty, or unchanged from its input, is treated as a
                                    // failure: the waveform is cleared and labelled "Wrong User
                                    // Account", and nothing is selected.
                                    string soundId = Encryption.DecryptWithoutPrefix(collectionItem.SoundId, LicenseWindowViewModel.Instance.LoginId);
                                    string libraryId = Encryption.DecryptWithoutPrefix(collectionItem.PSELibId, LicenseWindowViewModel.Instance.LoginId);

                                    if (soundId == "" || soundId == collectionItem.SoundId ||
                                        libraryId == "" || libraryId == collectionItem.PSELibId)
                                    {
                                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                        {
                                            Utils.ClearWaveform();
                                            Utils.SetWaveformLabel("Wrong User Account");
                                            MyWaveForm.Instance = null;
                                            WaveformEngine.Instance.ClearWaveformData();
                                        });
                                        return;
                                    }

                                    // The library query returns json that ApplyPSESounds turns
                                    // into a list. The first entry is used, and its sample rate is
                                    // taken from the item when the query reports 0.
                                    var psxjson = NodeTreeViewModel.Instance?.PSELibrary?.OnSearchSound(soundId, libraryId);
                                    if (psxjson != null)
                                    {
                                        var psesounds = ResultsViewModel.Instance?.ApplyPSESounds(psxjson);
                                        if (psesounds != null && psesounds.Count > 0)
                                        {
                                            cloudSound = psesounds[0];
                                            if (cloudSound.sample_rate == 0)
                                                cloudSound.sample_rate = collectionItem.Sample;
                                        }
                                    }
                                }

                                if (cloudSound != null)
                                {
                                    collectionItem.SVM = cloudSound;

                                    // UpdateRealPath, the details panel and the global selection
                                    // all touch UI-bound state, so they run on the main thread
                                    // after the background work.
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        // Update real path for PSE sounds after waveform is ready (avoid truncation when file exists)...
                                        if (cloudSound is PSESoundViewModel psesound)
                                            psesound.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID, false, false);
                                        
                                        // Now call FillDetailsPanel with the real sound (after UpdateRealPath if needed) so waveform loads...
                                        if (ResultsViewModel.Instance != null)
                                        {
                                            // SelectedSound is cleared before FillDetailsPanel,
                                            // matching the history branch.
                                            ResultsViewModel.Instance.SelectedSound = null;
                                            ResultsViewModel.Instance.FillDetailsPanel(cloudSound);
                                        }
                                        MainWindowViewModel.Instance.SelectedSounds = new List<SoundViewModel>{ cloudSound };
                                        MainWindowViewModel.Instance.dgdGlobalRowChanged(cloudSound);
                                    });
                                }
                            });
                        }
                        else
                        {
                            // Builds the sound from the item's stored fields and substituted path,
                            // then sets its real path before the details panel loads it.
                            var sound = ConvertCollectionFileToSelectedRow(item);
                            if (sound != null)
                                sound.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID, false, false);
                            
                            // Call FillDetailsPanel when EXPLICITLY user clicks this - waveform will load automatically
                            if (ResultsViewModel.Instance != null)
                            {
                                ResultsViewModel.Instance.SelectedSound = null;
                                ResultsViewModel.Instance.FillDetailsPanel(sound);
                            }
                            MainWindowViewModel.Instance.SelectedSounds = new List<SoundViewModel>{ sound };
                            MainWindowViewModel.Instance.dgdGlobalRowChanged(sound);
                            // With 'Follow Session Folder' enabled, playing a collection file
                            // restarts the session timers.
                            if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                            {
                                MainWindowViewModel.Instance.StartSessionTimers();
                            }
                        }
                        // Returning here skips the deselect at the end, so the clicked file stays
                        // highlighted. An exception in this branch is reported and also skips
                        // that deselect.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Utils.ShowMessage(LogEventType.ERROR, "Collection File Playback Error:", ex.Message);
                    }
                }


                else if (value is XferItem)
                {
                    // An XferItem only runs FirstSearch and does nothing else.
                    ResultsViewModel.Instance.FirstSearch();
                }


                else if (value is RecentSearchItem)
                {
                    OnClickRecentSearchItem(value as RecentSearchItem);
                }


                else if (value is FavoriteSearchItem)
                {
                    OnClickFavoriteItem(value as FavoriteSearchItem);
                }


                else if (value is PathItem)
                {
                        // PrevTransferPath is updated for every PathItem click, whichever branch
                        // runs next.
                        elvezoOptions.Instance.InfoStripOption.PrevTransferPath = (value as PathItem).Path;

                        // Manually selecting a transfer path breaks 'Follow Session Folder' mode...
                        if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                        {
                            // Show VERBOSE message - MANUAL ACTION ⇒ VERBOSE...
                            Utils.ShowMessage(LogEventType.WARNING, "'Follow Session Folder' Disabled:", "Since you manually selected a new transfer path.");
                            // In this branch the option is switched off, but TransferPath itself
                            // is not assigned.
                            elvezo.ViewModels.Options.TargetAppsOptionViewModel.Instance.IsFollowSessionFolder = false;
                        }
                        else
                        {
                            // Only show message if transfer path actually changed...
                            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TransferPath != (value as PathItem).Path)
                            {
                                // The message appears only when the path differs from the current
                                // one, but the assignment below runs either way.
                                Utils.ShowMessage(LogEventType.SYSTEM, "Transfer Path Changed to...", (value as PathItem).Path);
                            }
                            elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TransferPath = (value as PathItem).Path;
                        }

                }
            }
            // Items without IsStayingOnSelect are deselected, which runs the setter again with
            // null. That second pass stops at the null check after notifying. The tree's row
            // selection is cleared too (once its SelectionChanged is over), so a next click on the
            // same row selects it again and runs its action again.
            if (!value.IsStayingOnSelect)
            {
                SelectedItem!.IsSelected = false; // Problem with keyboard when holding down to scroll up+down...100 msgs appear ie...
                SelectedItem = null;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => NodeTreeData?.RowSelection?.Clear());
            }
        }
    }

    /// <summary>
    /// Restores a saved search: Field is split on spaces with empty entries dropped (for example
    /// "title  desc" becomes ["title", "desc"]), the search blocks and word are restored, and the
    /// search runs with no extra field pair.
    /// </summary>
    private async void OnClickRecentSearchItem(RecentSearchItem recentItem)
    {
        elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SetSearchFields(recentItem.Field.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries), recentItem.SearchBlocks);
        elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchWord = recentItem.Value;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.RECENT, Array.Empty<string>());
    }
    
    /// <summary>
    /// Pausing is wrapped in an empty catch, so a player failure cannot prevent the folder search.
    /// </summary>
    private async void OnClickCollectionFolderItem(CollectionFolderItem collectionFolderItem)
    {
        try
        {
            if (SoundPlayer.Instance is not null) SoundPlayer.Instance.Pause();
        }
        catch
        {
        }

        // The folder and file entries are joined with "::" into one value after the "collection"
        // key; for example ["A", "B"] becomes "A::B".
        var folderAndFiles = collectionFolderItem.GetFoldersAndFiles();

        if (folderAndFiles.Count > 0)
        {
            // IsFromCollection is true only while the awaited search runs. An exception from the
            // search would leave it set, because there is no finally block.
            elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsFromCollection = true;
            await elvezo.ViewModels.Documents.ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, new[] { "collection", string.Join("::", folderAndFiles) });

            elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsFromCollection = false;
            if (elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
            {
                MainWindowViewModel.Instance.StartSessionTimers();
            }
        }
        else
        {
            // An empty collection folder clears the waveform and shows this label instead of
            // searching.
            Utils.ClearWaveform();
            Utils.SetWaveformLabel("No Local Records in Selected Folder in 'Collection' found in this Database");
        }
    }

    /// <summary>
    /// Same search as a collection folder, but it does not pause the player, and an empty root
    /// shows nothing.
    /// </summary>
    private async void OnClickCollectionRoot(CollectionRoot collectionRootItem)
    {
        var folderAndFiles = collectionRootItem.GetFoldersAndFiles();
        if (folderAndFiles.Count > 0)
        {
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsFromCollection = true;
            await elvezo.ViewModels.Documents.ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, new[] { "collection", string.Join("::", folderAndFiles) });
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsFromCollection = false;
        if (elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
        {
            MainWindowViewModel.Instance.StartSessionTimers();
        }
    }
    }
    
    /// <summary>
    /// Tag must hold a UCSDataModel. Every language entry's Category and SubCategory is quoted and
    /// the results are joined with ", "; two entries with categories AMB and FOLEY give "\"AMB\",
    /// \"FOLEY\"". These go in as category and subcategory field pairs.
    /// </summary>
    private async void OnClickUCSItem(UCSItem ucsItem)
    {
        var ucsDataModel = (ucsItem.Tag as UCSDataModel);

        var categories = ucsDataModel.LangData.Select(x => $"\"{x.Category}\"").ToList();
        var categoriesStr = String.Join(", ", categories);

        var subCategories = ucsDataModel.LangData.Select(x => $"\"{x.SubCategory}\"").ToList();
        var subCategoriesStr = String.Join(", ", subCategories);

        //PSESearch Only...
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsPSESearch = true;
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.PSENextSearchItem = elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.PSELibrary;
        await elvezo.ViewModels.Documents.ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCS, new[] { "category", categoriesStr, "subcategory", subCategoriesStr });
    }

    /// <summary>
    /// Same as OnClickUCSItem, but only the quoted categories are sent, with no subcategory pair.
    /// </summary>
    private async void OnClickUCSRoot(UCSRoot ucsRoot)
    {
        var ucsDataModel = (ucsRoot.Tag as UCSDataModel);

        var categories = ucsDataModel.LangData.Select(x => $"\"{x.Category}\"").ToList();
        var categoriesStr = string.Join(", ", categories);

        //PSESearch Only...
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsPSESearch = true;
        elvezo.ViewModels.Documents.ResultsViewModel.Instance.PSENextSearchItem = elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.PSELibrary;
        await elvezo.ViewModels.Documents.ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCS, new[] { "category", categoriesStr });
    }

    private async void OnClickCloudPackItem(CloudPackItem cloudPackItem)
    {
        var totalTimer = Stopwatch.StartNew();
        // The pack's Id is the value paired with the "cloudpack" key.
        await elvezo.ViewModels.Documents.ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.CloudPack, new[] { "cloudpack", cloudPackItem.Id });
        totalTimer.Stop();
    }
    
    /// <summary>
    /// Searches the database for the folder's records, then checks whether the folder still exists
    /// on disk. resultCount stays 0 when the search throws, because the error is only logged.
    /// </summary>
    private async void OnClickImportFolderItem(ImportFolder importFolder)
    {
        int resultCount = 0;

        try
        {
            Utils.DeepLogWrite($"Clicking Import SubFolder: ");

            if (!Utils.IsMacOS())
            {

                // Windows passes two path forms to DoSearchFolderEx, while macOS passes the single
                // real path held in gorp.
                var twoPaths = importFolder.GetTwoPathsOnWindows();
                Utils.DeepLogWrite(twoPaths.Item2);
                Utils.DeepLogWrite(twoPaths.Item1);

                resultCount = await ResultsViewModel.Instance.DoSearchFolderEx(twoPaths.Item1, twoPaths.Item2);
            }
            else
            {
                var gorp = importFolder.GetRealPath();
                Utils.DeepLogWrite(gorp);

                resultCount = await ResultsViewModel.Instance.DoSearchFolderEx(gorp);
            }
            Utils.DeepLogWrite($"Done Import SubFolder Click!");
            Utils.DeepLogWrite($"Search Result: {resultCount}");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.ERROR, "Import Folder Search Error: " + ex.Message);
        }

        // Runs after the search whether or not it failed, so ExistsFolder reflects the disk at
        // this click.
        importFolder.UpdateExistsStatus();

        if (!importFolder.ExistsFolder)
        {
            if (importFolder.IsRootFolder)
            {
                // This is for ROOT folder
                Utils.DeepLogWrite("ROOT Folder Does NOT Exist: '" + importFolder.RealPath + "'");

                Utils.ShowInfoMessage(LogEventType.WARNING, "ROOT Folder Does NOT Exist:",
                    "This folder no longer exists in the same location it was imported from...\nClick the 'Relocate' icon to the right of it to select its new location.\n\n" + importFolder.RealPath, 0);
            }
            else
            {
                //This is for each SUB folder...
                Utils.DeepLogWrite("Sub Folder Does NOT Exist: '" + importFolder.RealPath + "'");

                Utils.ShowInfoMessage(LogEventType.WARNING, "SubFolder NO Longer Exists:",
                    "This subfolder no longer exists...\nExplode this Import again to see updated folders.\n\n" + importFolder.RealPath, 0);
            }

            // Clears the selection through the backing field, as in the license branch of the
            // setter, so this does not dispatch again.
            if (SelectedItem != null)
                SelectedItem.IsSelected = false; // Problem with keyboard when holding down to scroll up+down...100 msgs appear ie...
            _SelectedItem = null; // Don't call the full property OST or it will breakkkkk with a nasty BSOD...
        }
        else
        {
            // The disk scan runs only when the search found nothing and no search word was
            // entered, so a filter that simply matched nothing does not trigger it. The label
            // appears only if the folder holds files on disk.
            if(resultCount==0 && elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchWord.Length == 0)
            {
                var allFilesOnDisk = ImportBackgroundWorker.SearchFiles(importFolder.GetRealPath());
                Utils.DeepLogWrite($"Folder has '{allFilesOnDisk.Count}' files.");

                if(allFilesOnDisk.Count > 0)
                    Utils.SetWaveformLabel("This folder is not scanned in the Database Currently");
            }
        }
    }

    /// <summary>
    /// Same flow as OnClickRecentSearchItem, tagged as a Favorite search.
    /// </summary>
    private async void OnClickFavoriteItem(FavoriteSearchItem favoriteItem)
    {
        elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SetSearchFields(favoriteItem.Field.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries), favoriteItem.SearchBlocks);
        elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchWord = favoriteItem.Value;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Favorite, Array.Empty<string>());
    }
    
    private async void OnClickGroupItem(GroupItem groupItem)
    {
        // Searches with the group's Id as the value of the "group" key.
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Group, new[] { "group", groupItem.Id });
    }

    private async void OnClickImportItem(ImportItem importItem)
    {
        // Update the exists flag on root folder (Feature: after wake or remount, root can exist so Relocate removes)...
        // Async so search is not blocked at app launch...
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            importItem.ExistsRootFolder(true);
        });
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Import, new[] { "import", importItem.Id });
        importItem.UpdateExistsSubFolders();
    }

    /// <summary>
    /// Shows a notice on the main thread and does nothing else.
    /// </summary>
    public void CheckPermissionForCommunityLibrary()
    {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            Utils.ShowInfoMessage(LogEventType.WARNING, "The Community Library is Coming still:", "More info on this will come in the future.  ;-)");
        });
    }
    
    /// <summary>
    /// Shows a notice on the main thread and does nothing else.
    /// </summary>
    public void CheckPermissionForCloudPackMarketPlace()
    {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            Utils.ShowInfoMessage(LogEventType.WARNING, "CloudPacks Marketplace:", "Searching the CPM store is not available just yet.");
        });
    }
    
    private void CreateCommand()
    {
        // Each handler is wrapped as a ReactiveCommand whose parameter is the matching pointer or
        // key event args.
        PointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnPointerPressed);
        PointerMovedCommand = ReactiveCommand.Create<PointerEventArgs>(OnPointerMoved);
        PointerExitedCommand = ReactiveCommand.Create<PointerEventArgs>(OnPointerExited);
        PointerReleasedCommand = ReactiveCommand.Create<PointerReleasedEventArgs>(OnPointerReleased);
        KeyDownCommand = ReactiveCommand.Create<KeyEventArgs>(OnKeyDown);
    }

    #region Event Handling
    /// <summary>
    /// Only records a possible drag. The press position and item are stored when the left button
    /// goes down over an import or collection row, and the drag starts only in OnPointerMoved.
    /// </summary>
    private void OnPointerPressed(PointerPressedEventArgs args)
    {
        var visual = args.Source as Visual;
        var pointer = args.GetCurrentPoint(null);
        if (pointer.Properties.IsLeftButtonPressed)
        {
            // Store drag data for later - don't start drag until pointer moves
            var dragSourceDataContext = FindDragDataContext(visual);
            if (dragSourceDataContext != null)
            {
                _leftDownPos = pointer.Position;
                _dragSourceDataContext = dragSourceDataContext;
                _dragSourceVisual = visual;
            }
        }
    }
    
    private void OnPointerMoved(PointerEventArgs args)
    {
        // The node under the pointer shows its hover buttons (remove, explode, favourite...).
        // (a button's content presenter holds its image as data context: the row's node is further up).
        SetMouseOverItem((args.Source as Visual)?.GetSelfAndVisualAncestors().OfType<StyledElement>()
            .Select(e => e.DataContext).OfType<IChildItemBase>().FirstOrDefault());
        // Only initiate drag if we have a valid left mouse down and sufficient movement
        if (_leftDownPos == s_InvalidPoint || _dragSourceDataContext == null)
            return;
            
        var pointer = args.GetCurrentPoint(null);
        // Exits and clears the stored press if the button was released without a release event
        // reaching this view model.
        if (!pointer.Properties.IsLeftButtonPressed)
        {
            ResetDragState();
            return;
        }
            
        // Check if pointer has moved far enough to start drag
        var diff = pointer.Position - _leftDownPos;
        // The drag starts once either axis has moved 3 or more units. Pressing at (10,10) and
        // moving to (12,11) gives (2,1) and waits; moving to (14,10) gives X = 4 and starts the
        // drag.
        if (Math.Abs(diff.X) < 3 && Math.Abs(diff.Y) < 3)
            return; // Not enough movement, don't start drag yet
        
        // Store drag data before resetting state
        var dragSourceDataContext = _dragSourceDataContext;
        var dragSourceVisual = _dragSourceVisual;
        
        // Reset drag state to prevent multiple drags
        ResetDragState();
        
        // DoDND is async void, so this handler returns while the drag and drop is still in
        // progress.
        DoDND(args, dragSourceDataContext);
    }
    
    private void ResetDragState()
    {
        _leftDownPos = s_InvalidPoint;
        _dragSourceDataContext = null;
        _dragSourceVisual = null;
    }

    /// <summary>
    /// Pauses the player, then runs a copy-only drag whose text names the dragged rows. When any
    /// rows are selected in the grid, their ids are used instead of the pressed row.
    /// </summary>
    private async void DoDND(PointerEventArgs args, object? sourceDC = null)
    {
        if (IsDragging) return;
        MainWindowViewModel.Instance.soundPlayer.Pause();
        try
        {
            IsDragging = true;

            Action<DataObject> setData = (d) =>
            {
                try
                {
                    // Check if multiple items are selected
                    var selectedItems = NodeTreeData?.RowSelection?.SelectedItems?.ToList();
                    
                    if (selectedItems != null && selectedItems.Count > 0)
                    {
                        // Multiple selection mode - build list of IDs for all selected items
                        var selectedIds = new List<string>();
                        foreach (var selectedItem in selectedItems)
                        {
                            if (selectedItem is ImportItem selectedImportItem)
                            {
                                selectedIds.Add($"Import-{selectedImportItem.Model.idImport}");
                            }
                            else if (selectedItem is CollectionFolderItem selectedFolderItem)
                            {
                                selectedIds.Add($"CFolder-{selectedFolderItem.Id}");
                            }
                            else if (selectedItem is CollectionFileItem selectedFileItem)
                            {
                                selectedIds.Add($"CFile-{selectedFileItem.Id}");
                            }
                        }
                        
                        if (selectedIds.Count > 0)
                        {
                            // Pass multiple IDs separated by pipe
                            d.Set(DataFormats.Text, string.Join("|", selectedIds));
                        }
                    }
                    else
                    {
                        // Single item mode (backward compatible)
                        var itemDataContext = sourceDC ?? FindDragDataContext(args.Source as Visual);
                        
                        if (itemDataContext is ImportItem importItem)
                        {
                            d.Set(DataFormats.Text, $"Import-{importItem.Model.idImport}");
                        }
                        else if (itemDataContext is CollectionFolderItem folderItem)
                        {
                            d.Set(DataFormats.Text, $"CFolder-{folderItem.Id}");
                        }
                        else if (itemDataContext is CollectionFileItem fileItem)
                        {
                            d.Set(DataFormats.Text, $"CFile-{fileItem.Id}");
                        }
                    }
                }
                catch (Exception)
                {
                }
            };
            var allowedEffects = DragDropEffects.Copy;

            // Create data object
            var data = new DataObject();
            
            // Action is the internal 'setter' for your dataobject
            setData(data);

            // Do the drag-and-drop operation
            await DragDrop.DoDragDrop(args, data, allowedEffects);

        }
        catch (Exception)
        {
        
        }

        // Reached after the drop completes or throws, so a failed drag does not leave IsDragging
        // stuck.
        IsDragging = false;
    }
    
    /// <summary>
    /// Walks up the Parent chain from the visual and returns the first DataContext that is an
    /// import item, collection folder or collection file. Returns null when no such ancestor
    /// exists.
    /// </summary>
    private object? FindDragDataContext(Visual? visual)
    {
        var current = visual;
        // Traverse up visual tree to find drag data context directly
        while (current != null)
        {
            if (current is Control control)
            {
                var dataContext = control.DataContext;
                if (dataContext is ImportItem ||
                    dataContext is CollectionFolderItem ||
                    dataContext is CollectionFileItem)
                {
                    return dataContext;
                }
            }
            current = current.Parent as Visual;
        }
        return null;
    }

    /// <summary>
    /// Keys are handled only when a node is selected.
    /// </summary>
    private void OnKeyDown(KeyEventArgs e)
    {
        if (SelectedItem == null)
            return;

        // Handle Left/Right arrow keys for collapsing/expanding collections
        if (e.Key == Key.Left || e.Key == Key.Right)
        {
            // Left collapses and Right expands a collection root or folder. The key is marked
            // handled only when the state actually changes, so otherwise the grid's default
            // handling still runs.
            if (SelectedItem is CollectionRoot || SelectedItem is CollectionFolderItem)
            {
                if (e.Key == Key.Left && SelectedItem.IsExpanded)
                {
                    SelectedItem.IsExpanded = false;
                    e.Handled = true;
                }
                else if (e.Key == Key.Right && !SelectedItem.IsExpanded)
                {
                    SelectedItem.IsExpanded = true;
                    e.Handled = true;
                }
            }
            return;
        }

        // Handle Up/Down arrow keys for navigating within collections
        if (e.Key != Key.Up && e.Key != Key.Down)
            return;

        // Check if the selected item is in a collection
        bool isInCollection = SelectedItem is CollectionRoot || 
                             SelectedItem is CollectionFolderItem || 
                             SelectedItem is CollectionFileItem;

        if (!isInCollection)
            return;

        // Up/Down on collection items is handled here so the grid does not also move the
        // selection. The flag is set around the move and cleared afterwards, whether or not a row
        // was reached.
        e.Handled = true;
        _isKeyboardNavigation = true;

        if (e.Key == Key.Up)
        {
            NavigateCollectionUp();
        }
        else if (e.Key == Key.Down)
        {
            NavigateCollectionDown();
        }
        _isKeyboardNavigation = false;
    }

    /// <summary>
    /// Does nothing when the selected node is the first entry (index 0) or is not in the flat list
    /// (index -1).
    /// </summary>
    private void NavigateCollectionUp()
    {
        // Build a flat list of visible collection items
        var flatList = GetFlatCollectionList();
        var currentIndex = flatList.IndexOf(SelectedItem);

        if (currentIndex > 0)
        {
            // Move to previous item
            var prevItem = flatList[currentIndex - 1];
            // Setting SelectedIndex runs the SelectionChanged handlers and the setter while
            // _isKeyboardNavigation is still true. A model with no visible row gives index -1.
            NodeTreeData!.RowSelection!.SelectedIndex = GetRowIndexForModel(prevItem);
        }
    }

    private void NavigateCollectionDown()
    {
        // Build a flat list of visible collection items
        var flatList = GetFlatCollectionList();
        var currentIndex = flatList.IndexOf(SelectedItem);

        // Both -1 (not found) and the last index are excluded, so Down never wraps or jumps to the
        // top.
        if (currentIndex >= 0 && currentIndex < flatList.Count - 1)
        {
            // Move to next item
            var nextItem = flatList[currentIndex + 1];
            NodeTreeData!.RowSelection!.SelectedIndex = GetRowIndexForModel(nextItem);
        }
    }

    /// <summary>
    /// Linear search over the grid's currently visible rows, matching models by reference. Returns
    /// -1 if the model has no row, for example when it sits under a collapsed node.
    /// </summary>
    private int GetRowIndexForModel(IChildItemBase model)
    {
        var rows = NodeTreeData!.Rows;
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i] is IRow<IChildItemBase> row && row.Model == model)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Lists the visible collection nodes depth-first, in the same order the tree shows them. An
    /// expanded root holding an expanded folder A (with file a1) and a file b gives [root, A, a1,
    /// b]. Roots of other types are left out.
    /// </summary>
    private List<IChildItemBase> GetFlatCollectionList()
    {
        var result = new List<IChildItemBase>();
        
        // Iterate through root items
        foreach (var rootItem in _data)
        {
            if (rootItem is CollectionRoot collectionRoot)
            {
                result.Add(collectionRoot);
                
                // Recursively add visible children if root is expanded
                if (collectionRoot.IsExpanded)
                {
                    AddCollectionChildren(collectionRoot.Children, result);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Every child is added, but only expanded CollectionFolderItem children are descended into.
    /// </summary>
    private void AddCollectionChildren(ObservableCollection<IChildItemBase> children, List<IChildItemBase> result)
    {
        foreach (var child in children)
        {
            result.Add(child);
            
            // If this is a folder and it's expanded, add its children too
            if (child is CollectionFolderItem folderItem && folderItem.IsExpanded)
            {
                AddCollectionChildren(folderItem.Children, result);
            }
        }
    }
    /// <summary>
    /// The node currently flagged as hovered, so the flag can be removed when the pointer moves to
    /// another node or leaves.
    /// </summary>
    private IChildItemBase _mouseOverItem;

    /// <summary>Marks the node under the pointer as hovered and the one it left as not.</summary>
    private void SetMouseOverItem(IChildItemBase item)
    {
        // Returns early when the node has not changed, so repeated moves over one node do not
        // reset its flag.
        if (ReferenceEquals(_mouseOverItem, item))
            return;
        if (_mouseOverItem != null)
            _mouseOverItem.IsMouseOver = false;
        _mouseOverItem = item;
        if (item != null)
            item.IsMouseOver = true;
    }

    /// <summary>
    /// Leaving the control clears the hover flag and abandons any pending or running drag state.
    /// </summary>
    private void OnPointerExited(PointerEventArgs args)
    {
        SetMouseOverItem(null);
        // Cancel drag and reset state if pointer leaves window
        IsDragging = false;
        ResetDragState();
    }
    
    /// <summary>
    /// Ends the pending drag and clears IsDragging even when no drag was started.
    /// </summary>
    private void OnPointerReleased(PointerReleasedEventArgs args)
    {
        // Cancel drag and reset state when mouse is released
        IsDragging = false;
        ResetDragState();
    }
    #endregion

    /// <summary>
    /// Must run before anything reads NodeTreeData or the commands, because it creates the
    /// collection, the grid source, the selection handlers and the commands.
    /// </summary>
    private void Init(IList<IChildItemBase>? items = null)
    {
        if (items == null)
        {
            _data = new ObservableCollection<IChildItemBase>();
        }
        else
        {
            _data = new ObservableCollection<IChildItemBase>(items);
        }

        // Create a custom column that can handle individual item selection
        // Force width to be set to prevent collapse
        _myTemplateColumn = new MyTemplateColumn<IChildItemBase>(
            "Name",                 // Header
            "",              // Cell template name (x:Key to this template...)
            null,
            new GridLength(1, GridUnitType.Star),    // Width - use Star to ensure it takes available space
            new Avalonia.Controls.Models.TreeDataGrid.TemplateColumnOptions<IChildItemBase>
            {
                IsTextSearchEnabled = false
            }
        );
        // The expander column reads children from Children, shows an expander only when Children
        // is non-empty, and binds to IsExpanded so that user collapse and expand reach the model.
        var source = new HierarchicalTreeDataGridSource<IChildItemBase>(_data)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<IChildItemBase>(
                    _myTemplateColumn,
                    x => x.Children,
                    x => x.Children.Count > 0,    // Only show expander if has children...
                    x => x.IsExpanded),             // Bind to IsExpanded property so user collapse/expand takes effect
            }
        };

        NodeTreeData = source;

        // Multiple rows can be selected, which the drag code and the collection pause check depend
        // on.
        NodeTreeData!.RowSelection!.SingleSelect = false;
        // Handlers run in the order they are added: the first assigns SelectedItem, the second
        // then handles Ctrl+click and multi-selection. The second assigns nothing: an item that
        // does not stay selected has cleared SelectedItem by then, and assigning it again would run
        // its action a second time.
        NodeTreeData.RowSelection.SelectionChanged += RowSelection_SelectionChanged;
        NodeTreeData.RowSelection.SelectionChanged += RowSelection_SelectionChangedAfterSelection;

        CreateCommand();
    }

    /// <summary>
    /// Builds an empty tree and makes this the shared Instance.
    /// </summary>
    public CommonTreeDataGridViewModel()
    {
        Init();
        Instance = this;
    }
    

    /// <summary>
    /// Copies the given items into a new collection before the grid source is built over it.
    /// </summary>
    public CommonTreeDataGridViewModel(IList<IChildItemBase> items)
    {
        Init(items);
        Instance = this;
    }

    public void Clear()
    {
        _data.Clear();
    }

    public void ClearUnpinnedItems()
    {
        // ToList takes a snapshot first, so removing items does not modify the collection while it
        // is being enumerated.
        foreach (var item in _data.Where(x => !x.IsPinned).ToList())
        {
            _data.Remove(item);
        }
    }

    public void Insert(int index, IChildItemBase item)
    {
        // An index at or past the end appends, so with 3 items an insert at 7 lands at position 3.
        // A negative index is still passed to Insert, which rejects it.
        if (index >= _data.Count)
            //If we are trying to insert something to an index which is bigger than items count
            //we simply add to the end
            _data.Add(item);
        else
            _data.Insert(index, item);
    }

    /// <summary>
    /// Items are added one at a time, so each raises its own change notification.
    /// </summary>
    public void Add(IList<IChildItemBase> items)
    {
        foreach (var item in items)
        {
            _data.Add(item);
        }
    }

    /// <summary>
    /// Clears and refills the same collection instance, so the grid source stays bound to it.
    /// </summary>
    public void New(IList<IChildItemBase> items)
    {
        _data.Clear();
        foreach (var item in items)
        {
            _data.Add(item);
        }
    }

    /// <summary>
    /// Checks only the top-level items, not their children.
    /// </summary>
    public bool Exists(IChildItemBase item) => _data.Contains(item);

    public void Add(IChildItemBase item) => _data.Add(item);

    public void Remove(IChildItemBase item) => _data.Remove(item);

    /// <summary>
    /// Second SelectionChanged handler, run after RowSelection_SelectionChanged has assigned
    /// SelectedItem. In sampler mode, tweaker nodes are skipped here as well.
    /// </summary>
    private void RowSelection_SelectionChangedAfterSelection(object? sender, Avalonia.Controls.Selection.TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
    {
        // Check if sampler mode is active - prevent TweakerSlotItem selection entirely
        var isSamplerMode = elvezo.ViewModels.Tools.InfoStripViewModel.Instance?.IsSamplerMode ?? false;
        
        foreach (var item in e.SelectedItems)
        {
            // Skip TweakerSlotItem and TweakerRoot if sampler mode is active
            if (isSamplerMode && (item is TweakerSlotItem || item is TweakerRoot))
            {
                continue; // Skip this item completely
            }
            
            // To CTRL or CMD + Click; mimic THIS bullshit ^_^:
            if (SelectedItem == item && Utils.IsCtrlOrCMDKeyDown())
            {
                // Any item in NodeTree can be put into the SearchBlock...
                if (MainWindowViewModel.Instance.Version == VersionControl.Ultra)
                {
                    item.PutIntoSearchBlock();
                }

                // See if the CPMarketPlace needs to be EXPLODED...
                if (item is CloudPackItem cloudPackItem2)
                {
                    if (cloudPackItem2.Model is null)
                    {
                        // This CloudPack has NOT been exploded previously...(Lazily explode it...)
                        cloudPackItem2.AddRemoveCommand.Execute(null);
                    }
                }
            }
        }
        {
            // With more than one row selected, the player is paused when more than one of those
            // rows is a collection root, folder or file.
            var selectedItems = NodeTreeData?.RowSelection?.SelectedItems?.ToList();
            
            if (selectedItems != null && selectedItems.Count > 1)
            {
                // Only pause audio when clicking on collection files/folders, not sounds
                var hasCollectionItems = selectedItems.Where(item => item is CollectionFileItem || item is CollectionFolderItem || item is CollectionRoot).ToList();
                if (hasCollectionItems.Count > 1)
                {
                    // Pause audio only when collection items are involved (manual action)
                elvezo.Services.SoundPlayer.Instance.Pause();
                }
            }
        }
    }

    /// <summary>
    /// First SelectionChanged handler: deselections are only logged. Each newly selected node is
    /// assigned to SelectedItem in turn, so each one runs its action.
    /// </summary>
    private void RowSelection_SelectionChanged(object? sender, Avalonia.Controls.Selection.TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
    {
        foreach (var deselectedItem in e.DeselectedItems)
        {
            Utils.DeepLogWrite($"Deselected '{deselectedItem?.Title}'");
        }
        
        foreach (var selectedItem in e.SelectedItems)
        {
            // Check if sampler mode is active - prevent TweakerSlotItem selection entirely
            var isSamplerMode = elvezo.ViewModels.Tools.InfoStripViewModel.Instance?.IsSamplerMode ?? false;
            
            // In sampler mode, tweaker slots and the tweaker root never reach SelectedItem, so
            // their click actions do not run.
            if (isSamplerMode && (selectedItem is TweakerSlotItem || selectedItem is TweakerRoot))
            {
                // In sampler mode, sample transfer goes through ContentPanelsViewModel.AddSampleAtEnd, not tree selection
                // Completely prevent TweakerSlotItem from being selected in sampler mode
                Utils.DeepLogWrite($"Sampler Mode: Skipping selection processing for '{selectedItem?.Title}'");
                continue; // Skip setting SelectedItem for TweakerSlotItem in sampler mode
            }
            
            SelectedItem = selectedItem;
            Utils.DeepLogWrite($"Selected '{selectedItem?.Title}'");
        }
    }

    /// <summary>
    /// The stored path is first passed through substPath. URLs and encrypted paths are kept whole
    /// in folder, sFolder and path, with the title as filename and the cloud-pack and strata flags
    /// copied. Local paths are split with FileInfo, which does not require the file to exist.
    /// </summary>
    public SoundViewModel ConvertCollectionFileToSelectedRow(CollectionFileItem collectionFileItem)
    {
        var sound = new SoundViewModel();
        string fullPath = MainWindowViewModel.Instance.substPath(collectionFileItem.FullPath);

        if (fullPath.StartsWith("http") || Encryption.IsEncrypt(fullPath))
        {
            // Online or encrypted location - keep the stored path as it is...
            sound.filename = collectionFileItem.Title;
            sound.sFolder = collectionFileItem.FullPath;
            sound.path = collectionFileItem.FullPath;
            sound.folder = collectionFileItem.FullPath;
            sound.sample_rate = collectionFileItem.Sample;
            // A bit depth of 0 is taken as unknown and becomes 16.
            sound.bit_depth = collectionFileItem.Bit == 0 ? 16 : collectionFileItem.Bit;
            sound.channels = (int)collectionFileItem.Channels;
            sound.description = collectionFileItem.Desc;
            sound.length = collectionFileItem.Length;
            sound.sync_point = collectionFileItem.Sync;
            // is_split is always -1 for sounds built here.
            sound.is_split = -1;
            sound.is_cloudpack = (CloudPackType)collectionFileItem.IsCloudPacks;
            sound.is_strata = collectionFileItem.IsStrata == 1;
        }
        else
        {
            var fileInfo = new FileInfo(fullPath);
            sound.filename = fileInfo.Name;
            sound.sFolder = fileInfo.Directory.ToString();
            sound.folder = fileInfo.Directory.ToString();
            sound.path = fileInfo.FullName;
            sound.sample_rate = collectionFileItem.Sample;
            sound.bit_depth = collectionFileItem.Bit == 0 ? 16 : collectionFileItem.Bit;
            sound.channels = (int)collectionFileItem.Channels;
            sound.description = collectionFileItem.Desc;
            sound.length = collectionFileItem.Length;
            sound.sync_point = collectionFileItem.Sync;
            sound.is_split = -1;
        }

        return sound;
    }

    /// <summary>
    /// Unlike ConvertCollectionFileToSelectedRow, this keeps the substituted path and the item's
    /// IsSplit. It leaves the whole encrypted string as the folder, and sets id to 0 and comments,
    /// category and subcategory to empty strings.
    /// </summary>
    public SoundViewModel ConvertCollectionFileToSoundViewModel(CollectionFileItem cfi)
    {
        var sound = new SoundViewModel();
        string fullPath = MainWindowViewModel.Instance.substPath(cfi.FullPath);

        sound.id = 0;
        sound.filename = cfi.Title;
        if (Encryption.IsEncrypt(fullPath))
        {
            sound.folder = fullPath;
        }
        else
        {
            sound.folder = Path.GetDirectoryName(fullPath);
        }
        sound.path = fullPath;
        sound.is_split = cfi.IsSplit;
        sound.is_cloudpack = (CloudPackType)cfi.IsCloudPacks;
        sound.length = cfi.Length;
        sound.channels = cfi.Channels;
        sound.description = cfi.Desc;
        sound.sample_rate = cfi.Sample;
        sound.bit_depth = cfi.Bit == 0 ? 16 : cfi.Bit;
        sound.sync_point = cfi.Sync;
        sound.comments = "";
        sound.category = "";
        sound.subcategory = "";

        return sound;
    }

    /// <summary>
    /// Builds a new SoundViewModel from a stored sound, copying nullable fields only when they have
    /// a value. The result's folder keeps the source value unchanged, even if it is encrypted.
    /// </summary>
    public SoundViewModel ConvertSoundDataToSelectedRow(SoundViewModel soundItem)
    {
        var sound = new SoundViewModel();

        if (soundItem.id.HasValue)
            sound.id = soundItem.id.Value;

        if (soundItem.description != null)
            sound.description = soundItem.description.ToString();

        if (soundItem.bit_depth.HasValue)
            sound.bit_depth = Convert.ToInt32(soundItem.bit_depth.Value);

        // Default to 16 bit when unknown...
        if (sound.bit_depth == 0)
            sound.bit_depth = 16;

        if (soundItem.sync_point.HasValue)
            sound.sync_point = soundItem.sync_point.Value;

        if (soundItem.originator != null)
            sound.originator = Convert.ToString(soundItem.originator);

        if (soundItem.track_title != null)
            sound.track_title = Convert.ToString(soundItem.track_title);

        if (soundItem.comments != null)
            sound.comments = Convert.ToString(soundItem.comments);

        if (soundItem.sample_rate.HasValue)
            sound.sample_rate = Convert.ToInt32(soundItem.sample_rate.Value);

        if (soundItem.channels.HasValue)
            sound.channels = Convert.ToInt32(soundItem.channels.Value);

        if (soundItem.markers != null)
            sound.markers = Convert.ToString(soundItem.markers);

        sound.is_cloudpack = soundItem.is_cloudpack;
        sound.is_split = soundItem.is_split;

        if (soundItem.SplitSounds != null && soundItem.SplitSounds.Count > 0)
            sound.SplitSounds = soundItem.SplitSounds;

        sound.folder = soundItem.folder;

        // Windows keeps the stored filename and uses sFolder, or substPath(folder) when sFolder is
        // empty. macOS derives both the filename and sFolder from the full path instead.
        if (!Utils.IsMacOS())
        {
            sound.filename = soundItem.filename;
            sound.sFolder = !string.IsNullOrEmpty(soundItem.sFolder) ? soundItem.sFolder : MainWindowViewModel.Instance.substPath(soundItem.folder);
        }
        else
        {
            sound.filename = Path.GetFileName(soundItem.path);
            sound.sFolder = Path.GetDirectoryName(soundItem.path);
        }

        bool isEncrypted = Encryption.IsEncrypt(soundItem.folder.ToString());
        string folder = Convert.ToString(soundItem.folder);
        // Encrypted folders are decrypted with a fixed key for CPM sounds and with strUserID for
        // all others. The decrypted value is only used for the URL case below.
        if (isEncrypted)
        {
            if (soundItem.is_cloudpack == CloudPackType.CPM)
                folder = Encryption.Decrypt(folder, "CLOUDPACK_KEY_PLACEHOLDER");
            else
                folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
        }

        // Online sounds use URL style folders...
        if (folder.StartsWith("http"))
        {
            folder = folder.Replace("\\", "/");
            if (folder.EndsWith("/"))
                folder = folder.TrimEnd('/');

            if (string.IsNullOrEmpty(soundItem.sFolder))
                sound.sFolder = folder;
        }

        return sound;
    }
}
