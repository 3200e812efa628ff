/*
 * Acts as the root tree node for cloud-pack child items and runs bulk operations on them:
 * activating or deactivating every pack, redeeming an activation code, and toggling whether packs
 * take part in searches. Bulk runs gather the target children into AutoAddItems, and
 * StartAutoAddItem then walks that list one item at a time, scheduling each step on the UI thread
 * and moving on only from the previous item's completion callback. The exclude-from-search toggle
 * writes the shared option object, keeps the option and search-bar view models in step, and
 * empties Children or refills it from BackItems. The _NoAgreeEULA counter is shared across the
 * steps of one run.
 */
using Newtonsoft.Json.Linq;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;

namespace elvezo.Models.PeekTree;
public class CloudPackRoot : ParentItemBase, ICloudPackRootItem
{
    public ICommand ActivateAllCommand { get; }
    public ICommand DeactivateAllCommand { get; }
    public ICommand ActivateCodeCommand { get; }

    public ICommand GoToOptionCommand { get; }
    public ICommand OpenInfoPanelCommand { get; }

    private bool _IsExpired;
    public bool IsExpired 
    {   
        get => _IsExpired; 
        set => this.RaiseAndSetIfChanged(ref _IsExpired, value); 
    }

    /// <summary>
    /// The value lives in the global CPM option rather than in this object, so every root reads the
    /// same setting. Because it is passed by ref to RaiseAndSetIfChanged, that option member has to
    /// remain a field.
    /// </summary>
    public bool IsExcludeSearch
    {
        get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
        set
        {
            // The steps below run on every set, whether or not the value actually changed.
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);

            // The search bar and the other cloud-pack roots refresh IsExcludeSearch on this message.
            MessageBus.Current.SendMessage(new CPMOptionChangedMessage());

            // Each mirror is written only when it differs. CPMOptionViewModel may not have been
            // created yet, hence its null check; SearchBarViewModel.Instance is used without one.
            if (CPMOptionViewModel.Instance != null && CPMOptionViewModel.Instance.IsExcludeSearch != value)
            {
                CPMOptionViewModel.Instance.IsExcludeSearch = value;
            }

            if (SearchBarViewModel.Instance.IsExcludeSearch != value)
            {
                SearchBarViewModel.Instance.IsExcludeSearch = value;
            }

            // Excluding empties the visible children and shows a notice. Including clears the
            // notice and re-adds BackItems, so BackItems must hold the pack list by the time
            // exclusion is turned off.
            if (value)
            {
                Children.Clear();
                InfoText = "Excluded from Searches";
            }
            else
            {
                InfoText = "";
                Children.AddRange(BackItems);
            }

            IsVisibleInfoText = value;

            if (value)
            {
                // Only excluding touches the results: cloud-pack hits already shown are removed.
                // Including does not re-run any search.
                ResultsViewModel.Instance.RemoveCloudPacksFromResult();
            }
        }
    }

    private bool _IsVisibleInfoText;
    public bool IsVisibleInfoText 
    {
        get => _IsVisibleInfoText; 
        set => this.RaiseAndSetIfChanged(ref _IsVisibleInfoText, value); 
    }

    private string _InfoText = "";
    public string InfoText
    {
        get => _InfoText;
        set => this.RaiseAndSetIfChanged(ref _InfoText, value);
    }

    /// <summary>
    /// Work queue for one bulk run. It is replaced at the start of each run and indexed by
    /// StartAutoAddItem, so replacing it during a run changes what the later steps process.
    /// </summary>
    public List<CloudPackItem> AutoAddItems = new();
    /// <summary>
    /// Packs restored into Children when search exclusion is turned off.
    /// </summary>
    public List<CloudPackItem> BackItems = new();

    public CloudPackRoot() : base()
    {
        Id = "ICloudPackRootItem";
        Title = "ICloudPackRootItem";

        ActivateAllCommand = ReactiveCommand.Create(OnActiveAllCloudPacks);
        DeactivateAllCommand = ReactiveCommand.Create(OnDeactivateAllCloudPacks);
        ActivateCodeCommand = ReactiveCommand.Create(OnActivateCode);
        GoToOptionCommand = ReactiveCommand.Create(OnGoToOptionTab);

        OpenInfoPanelCommand = ReactiveCommand.Create(OnOpenInfoPanel);
    }

    /// <summary>
    /// Toggles through the property so that all of its side effects run.
    /// </summary>
    public void OnExcludeSearch()
    {
        IsExcludeSearch = !IsExcludeSearch;
    }

    private void OnOpenInfoPanel()
    {
        SoundPlayer.Instance.Pause();

        MainWindowViewModel.Instance.IsVisibleUserInfoPanel = true;
    }

    /// <summary>
    /// Records CPM as the last opened option tab before the options page is shown. Navigation
    /// happens only if the options view exists.
    /// </summary>
    private void OnGoToOptionTab()
    {
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.CPM;
        elvezoFactory.Instance.ShowOptionsPage();
        OptionsView.Instance?.OptionNavigate(typeof(CPMOptionView));
    }

    /// <summary>
    /// Codes must have the form PREFIX:VALUE with the SES prefix. For example, "SES:ABC" splits
    /// into two parts and is sent for activation. "ABC" or "X:Y:Z" gives a part count other than 2
    /// and falls through to the wrong-format message. RemoveEmptyEntries lets "SES::ABC" still
    /// count as two parts.
    /// </summary>
    private async void OnActivateCode()
    {
        MainWindowViewModel.Instance.soundPlayer.Pause();

        string str = await Utils.ShowInputDialog("CloudPack Activation", "Enter CPM Activation Code", "/Assets/NodeTree/BHCloudPacksOutline", "");
        // An empty entry is treated as a cancel and shows no message.
        if (str.Length == 0)
        {
            return;
        }

        var arr = str.Split(":",StringSplitOptions.RemoveEmptyEntries );
        if (arr.Length == 2)
        {
            if(arr[0] == "SES")
            {
                try
                {
                    var code = arr[1];
                    // The reply is parsed as JSON with success, license, item_id, item_sku,
                    // license_limit and activations_left. An unparsable reply throws into the
                    // catch, which logs the error and then falls through to the wrong-format
                    // message.
                    var returnStr = CPManager.ActivateLicenseForSES(code);
                    JObject jObj = JObject.Parse(returnStr);
                    var success = jObj.Value<bool>("success");
                    var license = jObj.Value<string>("license");
                    // Work continues only when success is true and license is "valid"; anything
                    // else shows the invalid-code error and stops.
                    if (success && license == "valid")
                    {
                        int item_id = jObj.Value<int>("item_id");
                        string item_sku = jObj.Value<string>("item_sku");
                        int license_limit = jObj.Value<int>("license_limit");
                        int activations_left = jObj.Value<int>("activations_left");

                        // A valid code with zero or fewer activations left is refused before the
                        // tree is changed.
                        if (activations_left <= 0)
                        {
                            Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Activation:", "This code is valid but limited and has no more activations remaining.  Please contact the company where you purchased the CloudPack from.");
                            return;
                        }

                        // An empty SKU skips all tree work and ends at the return below with no
                        // message.
                        if (item_sku.Length > 0)
                        {
                            // If no child has this SKU, a new item is built from the catalog entry
                            // with the same SKU and appended to Children. If the catalog has no
                            // such entry, nothing is added and cloudPackItem stays null.
                            CloudPackItem cloudPackItem = PeekTreeViewModel.Instance.GetCPItemFromSKU(item_sku);
                            if (cloudPackItem == null)
                            {
                                bool isOK = true;
                                if (isOK)
                                {
                                    var cpModel = PeekTreeViewModel.Instance.GetAllCloudPackList().Where(x => x.SKU == item_sku).FirstOrDefault();
                                    if (cpModel != null)
                                    {

                                        // Descriptive fields are copied from the catalog model,
                                        // DownloadPath starts empty and PurchasedDate is today.
                                        // DescFontSize is four less than the root's FontSize, so
                                        // 16 gives 12.
                                        cloudPackItem = new CloudPackItem()
                                        {
                                            Id = cpModel.Id.ToString(),
                                            Title = cpModel.library_name,
                                            SKU = cpModel.SKU,
                                            DownloadPath = "",
                                            Description = cpModel.short_description,
                                            Price = cpModel.price,
                                            PurchasedDate = DateTime.Now.ToShortDateString(),
                                            Tag = cpModel.company,
                                            Company = cpModel.company,
                                            LibraryName = cpModel.library_name,
                                            LibraryTitle = cpModel.library_title,

                                            IsShowHide = false,
                                            ImgUrl = Utils.GetIconPathFromSKU(cpModel.SKU),
                                            IsStayingOnSelect = false,
                                            Version = MainWindowViewModel.Instance.Version,

                                            FontSize = FontSize,
                                            DescFontSize = FontSize - 4,
                                        };
                                        cloudPackItem.RefreshToolTip();
                                        Children.Add(cloudPackItem);
                                        Utils.ShowInfoMessage(LogEventType.Information, "CPM Code Activation:", "The CloudPack was successfully activated and added to your 'CloudPacks' node.");
                                    }

                                }
                            }
                            // A Model-less item is inactive (bulk activation queues exactly
                            // those), so its add/remove command runs to activate it. This includes
                            // a freshly built item, right after the success message. An item that
                            // already has a Model is reported as already activated.
                            if (cloudPackItem != null && cloudPackItem.Model == null)
                            {
                                cloudPackItem.AddRemoveCommand.Execute(null);
                                return;
                            }
                            else if (cloudPackItem != null && cloudPackItem.Model != null)
                            {
                                Utils.ShowInfoMessage(LogEventType.Warning, "CPM Activation:", "This CloudPacks is already activated.");
                                return;
                            }
                        }
                    }
                    else
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "CloudPack Activation:", "This CPM code is invalid. Please try and input again.");
                        return;
                    }
                    // Every path that reached the service returns here or earlier. The
                    // wrong-format message below is therefore shown only for a bad format or after
                    // an exception.
                    return;
                }
                catch(Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Activate CloudPacks Error: " + ex.Message);
                }
            }
        }

        Utils.ShowInfoMessage(LogEventType.Error, "CloudPack Activation:", "Wrong Code or Format! Please enter the correct code and try again.");
    }

    /// <summary>
    /// Returns silently while a database operation is running. Otherwise it shows a wait dialog,
    /// which the completion callback hides.
    /// </summary>
    private void OnDeactivateAllCloudPacks()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
        {
            return;
        }

        MainWindowViewModel.Instance.ShowWaitDialog("Deactivating All CloudPacks...", "Please Wait...");

        DeactivateAllCloudPacks(()=>{
            MainWindowViewModel.Instance.HideWaitDialog();
        });
    }
    /// <summary>
    /// Queues every child that has a Model, i.e. each active pack, and runs them through
    /// StartAutoAddItem. The optional action runs once after the last item.
    /// </summary>
    public void DeactivateAllCloudPacks(Action? completedAction=null)
    {
        AutoAddItems.Clear();
        AutoAddItems = Children?.OfType<CloudPackItem>().Where(x => x.Model != null).ToList();

        StartAutoAddItem(0, completedAction);
    }

    /// <summary>
    /// The expiry check comes before the busy check, so an expired license gets its warning even
    /// while the database is busy.
    /// </summary>
    private void OnActiveAllCloudPacks()
    {
        if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().IsExpired())
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Streaming Ended!", "Your Days of Streaming CloudPacks has ended. 'Upgrade' now to get Suppport, Updates with CLoud Streaming.");
            return;
        }

        if (MainWindowViewModel.Instance.IsDBProcessing())
        {
            return;
        }

        MainWindowViewModel.Instance.ShowWaitDialog("Activating All CloudPacks ...","Please Wait...");

        AutoAddItems.Clear();
        // Only children without a Model are queued, which leaves already active packs alone.
        AutoAddItems = Children?.OfType<CloudPackItem>().Where(x => x.Model == null).ToList ();

        StartAutoAddItem(0,()=> {
            MainWindowViewModel.Instance.HideWaitDialog();
        });
    }

    /// <summary>
    /// Counts the items in the current run that reported an unaccepted EULA.
    /// </summary>
    private int _NoAgreeEULA = 0;
    /// <summary>
    /// Returns active packs whose IsShowHide is false. The cast requires every child to be a
    /// CloudPackItem.
    /// </summary>
    public List<IChildItemBase> GetDimmedItems()
    {
        return Children.Where(x => !x.IsShowHide && ((CloudPackItem)x).Model != null).ToList();
    }
    /// <summary>
    /// Returns active packs that are currently highlighted, using the same cast as above.
    /// </summary>
    public List<IChildItemBase> GetHighlightedItems()
    {
        return Children.Where(x => x.IsHighlighted && ((CloudPackItem)x).Model != null).ToList();
    }


    /// <summary>
    /// Processes AutoAddItems in order by chaining through callbacks: each call schedules item idx
    /// on the main thread, and that item's completion callback calls again with idx + 1. When idx
    /// reaches Count, the completion action runs, then the empty-database check, then one warning
    /// if any EULA was skipped. An empty list reaches this point at once. With 3 items, the calls
    /// go 0, 1, 2, and the call with 3 finishes the run.
    /// </summary>
    public void StartAutoAddItem(int idx = 0,Action? completedAction = null)
    {
        // The counter is reset only for index 0, so a run started at a later index keeps the
        // previous count.
        if(idx == 0)
        {
            _NoAgreeEULA = 0;
        }

        if (idx >= AutoAddItems.Count)
        {
            completedAction?.Invoke();

            PeekTreeViewModel.Instance.CheckIsEmptyDB();

            if (_NoAgreeEULA > 0)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Some CloudPacks have not had their EULA Approved yet and were skipped.", "Manually enable those CloudPacks to Agree to their EUAL");
            }
            return;
        }

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            var cpItem = AutoAddItems[idx];
            cpItem.AddRemoveFromDB(false, (isSuccess, status,isNoAgree) =>
            {
                if (isNoAgree)
                {
                    _NoAgreeEULA ++;
                }

                idx++;

                StartAutoAddItem(idx, completedAction);

            });
        });
    }


}
