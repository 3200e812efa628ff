/*
 * Represents one cloud pack in the peek tree and carries out adding it to the current sound
 * database, removing it, and replacing it with a fresh download. The UI commands pass through
 * guards: a database-busy check, a license check, a confirmation prompt or an EULA prompt. They
 * then reach AddRemoveFromDB, which removes the pack when Model is set and adds it when Model is
 * null. Slow work runs on RxApp.TaskpoolScheduler, and its results are applied back on
 * RxApp.MainThreadScheduler. Progress is shown through IsProcessing, ProcessingTitle and
 * IsShowHide, and the shared MainWindowViewModel.IsAddingCloudPack flag is set for the duration.
 * Callers can pass a callback that receives a success flag, a reason string and a
 * silent-EULA-refusal flag.
 */
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;

namespace elvezo.Models.PeekTree;

/// <summary>
/// One cloud pack entry. Model tells whether the pack is currently in the open database, and that
/// decides which direction AddRemoveFromDB goes.
/// </summary>
public class CloudPackItem : ChildItemBase, IChildItemBase
{
    /// <summary>
    /// Backing fields for the properties below that raise change notifications. Searchability and
    /// enabled state start as true, and every text field starts as an empty string rather than
    /// null.
    /// </summary>
    private bool _IsCPSearchable = true;
    private string? _Description = "";
    private double _DescFontSize = 10;
    private string? _ProcessingTitle = "";
    private bool _IsOlder;
    private string? _ImgUrl = "";
    private bool _IsProcessing;
    private bool _IsEnabled = true;
    private bool _IsVisibleRemove;

    /// <summary>
    /// AddRemoveCommand goes through the license gate in OnAddRemoveFromDB, and RemoveCommand asks
    /// for confirmation first. Both end in AddRemoveFromDB. UpdateDBCommand runs its own
    /// remove-then-download sequence.
    /// </summary>
    public ICommand AddRemoveCommand { get; set; }
    public ICommand LocalizeCommand { get; set; }
    public ICommand RemoveCommand { get; set; }
    public ICommand UpdateDBCommand { get; set; }

    /// <summary>
    /// Null while the pack is not in the current database. It is filled from the provider after a
    /// successful add and cleared after a removal.
    /// </summary>
    public CloudPack? Model { get; set; }

    public bool IsCPSearchable
    {
        get => _IsCPSearchable;
        set => this.RaiseAndSetIfChanged(ref _IsCPSearchable, value);
    }

    /// <summary>
    /// Must be set before any command runs, because several paths lowercase it without a null
    /// check. Some checks look for substrings case-insensitively ("bbc-000", "free-000",
    /// "cpm-000"). Others compare exactly ("SNQ-000", "FREE-000") or test the prefix "ABS".
    /// </summary>
    public string SKU { get; set; }

    public string? SourceName { get; set; }

    public string? Description
    {
        get => _Description;
        set => this.RaiseAndSetIfChanged(ref _Description, value);
    }

    public double DescFontSize
    {
        get => _DescFontSize;
        set => this.RaiseAndSetIfChanged(ref _DescFontSize, value);
    }

    public string? ProcessingTitle
    {
        get => _ProcessingTitle;
        set => this.RaiseAndSetIfChanged(ref _ProcessingTitle, value);
    }

    public bool IsOlder
    {
        get => _IsOlder;
        set => this.RaiseAndSetIfChanged(ref _IsOlder, value);
    }

    /// <summary>
    /// Compared as text against "Free", "0" and empty. Those values select both the add path in
    /// AddRemoveFromDB and the tooltip branch.
    /// </summary>
    public string? Price { get; set; }

    public string? Tag { get; set; }

    public string Company { get; set; }

    public string? LibraryTitle { get; set; }

    public string? LibraryName { get; set; }

    public string DownloadPath { get; set; }

    public string PurchasedDate { get; set; }

    public string? VendorEmail { get; set; }

    public string? ImgUrl
    {
        get => _ImgUrl;
        set => this.RaiseAndSetIfChanged(ref _ImgUrl, value);
    }

    /// <summary>
    /// Example: Price "0" with Model null gives true. Price "Free" gives false, because only null,
    /// empty or "0" count here. Any pack that is already loaded (Model set) is never reported as
    /// free.
    /// </summary>
    public bool IsFreePack => (Price is null || Price.Length == 0 || Price == "0") && Model is null;

    public bool IsProcessing
    {
        get => _IsProcessing;
        // The value is also copied into the main window's single flag, so that flag holds whatever
        // the item that wrote last set it to.
        set
        {
            this.RaiseAndSetIfChanged(ref _IsProcessing, value);
            MainWindowViewModel.Instance.IsCloudPackProcessing = value;
        }
    }

    public bool IsEnabled
    {
        get => _IsEnabled;
        set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
    }

    public bool IsVisibleRemove
    {
        get => _IsVisibleRemove;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleRemove, value);
    }

    public CloudPackItem()
    {
        AddRemoveCommand = ReactiveCommand.Create(OnAddRemoveFromDB);
        LocalizeCommand = ReactiveCommand.Create(OnLocalize);
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        UpdateDBCommand = ReactiveCommand.Create(OnUpdateDB);

        // Whenever IsShowHide actually changes, ProcessingTitle is reset to Description. For that
        // reason the add paths set IsShowHide before writing progress text; the other order would
        // overwrite "Downloading Database..." at once.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(IsShowHide))
            {
                ProcessingTitle = IsShowHide ? Description : Description;
            }
        };
    }

    /// <summary>
    /// Makes the item visible and adds it to the search bar. It adds at most one block per Title
    /// for the CloudPack type, so calling it again has no further effect.
    /// </summary>
    public override void PutIntoSearchBlock()
    {
        if (!IsShowHide)
        {
            IsShowHide = true;
        }

        var block = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.CloudPack).FirstOrDefault();
        if (block is not null) return;

        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.CloudPack));
    }

    /// <summary>
    /// Refreshes a pack by removing the loaded copy (when Model is set) and downloading the newest
    /// database file. It does not add the pack back; the user is told to reactivate it.
    /// </summary>
    private void OnUpdateDB()
    {
        // Leaves without doing anything if another database operation is running, so two
        // operations never overlap through this command.
        if (MainWindowViewModel.Instance.IsDBProcessing()) return;
        var isBBC = SKU.ToLower().Contains("bbc-000");
        var dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();

        IsProcessing = true;

        // The sequence below runs on the task pool, and every UI change inside it is sent back to
        // the main thread.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            if (Model is not null)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    MainWindowViewModel.Instance.IsAddingCloudPack = true;
                    ProcessingTitle = "Removing...";
                });

                try
                {
                    // Failures here are ignored, including an Id that does not parse as Int64. The
                    // download below then goes ahead even if the removal did not happen.
                    await dbProvider.RemoveCPDBFromCurrentDB(Int64.Parse(Id));
                }
                catch
                {
                }

                // Only packs whose SKU contains "bbc-000" get a database vacuum after removal. A
                // wait dialog is shown while it runs.
                if (isBBC)
                {
                    Thread.Sleep(1000);
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait..."));
                    try
                    {
                        await dbProvider.RunVacuum();
                    }
                    catch
                    {
                    }
                }

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (isBBC)
                    {
                        // This runs on the main-thread scheduler, so the UI is held for one second
                        // before the wait dialog is hidden.
                        Thread.Sleep(1000);
                        MainWindowViewModel.Instance.HideWaitDialog();
                    }
                    IsShowHide = false;
                    // Clearing Model puts the item back into the not-loaded state, so the next
                    // AddRemoveFromDB call adds the pack.
                    Model = null;
                    IsVisibleRemove = false;
                    ResultsViewModel.Instance.SoundTable.Clear();
                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                });
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessingTitle = "Downloading Database...");

            // SKU and PurchasedDate are read once, here on the pool thread, and the download uses
            // those values.
            var sku = SKU;
            var purchasedDate = PurchasedDate;

            // This path always asks for the new free database. The add path in AddRemoveFromDB
            // passes IsOlder instead.
            var newFree = true;

            CPM.CPManager.DownloadNewFreeDB(LicenseWindowViewModel.Instance.GetServerName(), LicenseWindowViewModel.Instance.LoginId, sku, purchasedDate, newFree, fullPath =>
            {
                var serverName = LicenseWindowViewModel.Instance.GetServerName();

                // Success is judged only by whether a file exists at the path handed to the
                // callback.
                if (File.Exists(fullPath))
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;
                        IsOlder = false;
                        _ = Utils.ShowInfoMessage(LogEventType.Information, $"CloudPack Updated:", "The Updated CP Database was just Downloaded.\r\nReactivate it now to add the updated SFX to your DB.", 10000);
                    });
                }
                else
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;
                        _ = Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:", "Try again in a few minutes.", 0);
                    });
                }
            });
        });
    }

    /// <summary>
    /// Asks for confirmation, then hands off to AddRemoveFromDB. Any answer other than the primary
    /// button cancels. If Model is null by then, AddRemoveFromDB takes its add branch.
    /// </summary>
    private async void OnRemove()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing()) return;
        var result = await Utils.ShowQuestion($"CloudPack '{Title}' Remove:", "Are you sure you want to permanently remove this cloudpack?");
        if (result != ContentDialogResult.Primary) return;
        AddRemoveFromDB();
    }

    /// <summary>
    /// Only shows a message. A SKU containing "free-000" gets a refusal; every other SKU gets a
    /// not-yet-available notice.
    /// </summary>
    private void OnLocalize()
    {
        if (SKU.ToLower().Contains("free-000"))
        {
            Utils.ShowInfoMessage(LogEventType.Error, "Localize FREE CloudPack:", "Sorry, Free CloudPacks are not allowed to be Localized.", 2000);
        }
        else
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Localize CloudPack:", "This feature is not working just yet.  Hang Tight!   ;-)", 2000);
        }
    }

    /// <summary>
    /// The checks run in order, and the first match wins. Price "Free" gives the free tooltip
    /// whatever Model is. With Model null, Price "0" gives vendor, description and the free note.
    /// Price null or "12" with Model null gives vendor, purchase date and description. A loaded
    /// pack falls through to vendor plus the purchase date, if there is one.
    /// </summary>
    public void RefreshToolTip()
    {
        if (Price == "Free")
        {
            ToolTip = $"Vendor: {Company}\n\rDescription: {Description}\n\rDate Added: {PurchasedDate}\n\rFree CloudPack";
        }
        else if (Model is null && Price != "0")
        {
            ToolTip = $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}\n\rDescription: {Description}";
        }
        else if (Model is null && Price == "0")
        {
            ToolTip = $"Vendor: {Company}\n\rDescription: {Description}\n\rFree CloudPack";
        }
        else
        {
            ToolTip = PurchasedDate is null || PurchasedDate.Length == 0 ? $"Vendor: {Company}" : $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}";
        }
    }

    /// <summary>
    /// The license gate applies only when adding (Model null) and only when maintenance has ended;
    /// removal always goes ahead. A FreeLicense gets an upgrade prompt, and any other license gets
    /// an extend prompt. Both prompts open a web page from their action button.
    /// </summary>
    private void OnAddRemoveFromDB()
    {
        var authRes = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
        if (authRes is not null && authRes.IsMaintenaceEnded() && Model is null)
        {
            if (authRes is FreeLicense)
            {
                _ = Utils.ShowInfoMessageWithAction(LogEventType.Warning, "CloudPack Streaming Ended:",
                   "Sorry... Your Days of Streaming FREE CloudPacks has ended. 'Upgrade' to a premium version to continue using them.", "Unlock elvezo Premium", false, 0, true, false, () =>
                   {
                       Utils.OpenUrl("https://vendor.example/unlock/");
                   });
            }
            else
            {
                _ = Utils.ShowInfoMessageWithAction(LogEventType.Warning, "CloudPack Streaming Ended:",
                    "Sorry... FREE CloudPack Streaming requires an active maintenance period.  'Extend' it now to continue using them.", "Extend License Now!", false, 0, true, false, () =>
                    {
                        Utils.OpenUrl("https://vendor.example/my-account/my-licenses/");
                    });
            }
            return;
        }

        // This busy check runs only after the license gate. AddRemoveFromDB then checks again
        // itself, because it can also be called directly.
        if (MainWindowViewModel.Instance.IsDBProcessing()) return;
        AddRemoveFromDB();
    }

    /// <summary>
    /// When Model is set, removes the pack; otherwise adds it. Parameters: isCheckEmpty controls
    /// whether the tree re-checks for an empty database afterwards. isCheckEULA false means the
    /// EULA is checked silently with no dialog. completeAction receives (success, reason,
    /// silentEulaRefusal). Reasons include "other", "provider is null", "cpm-000", "removed",
    /// "added", "no eula" and "downloading error".
    /// </summary>
    public void AddRemoveFromDB(bool isCheckEmpty = true, Action<bool, string, bool>? completeAction = null, bool isCheckEULA = true)
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
        {
            completeAction?.Invoke(false, "other", false);
            return;
        }

        // The sound player is paused before the database is touched.
        MainWindowViewModel.Instance.soundPlayer.Pause();

        var dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();

        if (dbProvider is null)
        {
            completeAction?.Invoke(false, "provider is null", false);
            return;
        }

        // A SKU containing "cpm-000" is not a pack to load. It starts the marketplace permission
        // check instead and reports failure with the reason "cpm-000".
        if (SKU.ToLower().Contains("cpm-000"))
        {
            PeekTreeViewModel.Instance.CommonTreeViewModel.CheckPermissionForCloudPackMarketPlace();
            completeAction?.Invoke(false, "cpm-000", false);
            return;
        }

        if (SKU == "SNQ-000")
        {
            return;
        }

        // Set only after the early exits above. Each branch below sets it back to false when it
        // finishes.
        MainWindowViewModel.Instance.IsAddingCloudPack = true;

        var lastDbPath = elvezoOptions.Instance.MainOption.LastDBItem.FullPath;

        var isBBC = SKU.ToLower().Contains("bbc-000");

        // Remove...
        if (Model is not null)
        {
            IsProcessing = true;
            ProcessingTitle = "Removing...";
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                await dbProvider.RemoveCPDBFromCurrentDB(Int64.Parse(Id));

                if (isBBC)
                {
                    Thread.Sleep(1000);
                }

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (isBBC)
                    {
                        MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...");
                    }

                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        if (isBBC)
                        {
                            var provider = ((App)Avalonia.Application.Current!).GetDBProvider();
                            await provider.RunVacuum();
                        }

                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            if (isBBC)
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                            }
                            IsProcessing = false;
                            IsShowHide = false;
                            Model = null;
                            IsVisibleRemove = false;
                            ProcessingTitle = Description;
                            // The callback runs before the results table is cleared and before the
                            // shared flag is reset.
                            completeAction?.Invoke(true, "removed", false);
                            ResultsViewModel.Instance.SoundTable.Clear();
                            MainWindowViewModel.Instance.IsAddingCloudPack = false;
                            if (isCheckEmpty)
                            {
                                PeekTreeViewModel.Instance.CheckIsEmptyDB();
                            }
                        });
                    });
                });
            });
        }
        // Add...
        else
        {
            // Packs priced "Free", other than exactly "FREE-000", need an accepted EULA first. The
            // third argument asks for a silent check when isCheckEULA is false.
            if (Price == "Free" && SKU != "FREE-000")
            {
                var isAgree = Utils.IsAgreeOnEULA(SKU, LicenseWindowViewModel.Instance.LoginId, !isCheckEULA);
                if (!isAgree)
                {
                    // In silent mode nothing is shown. The caller learns of the refusal through
                    // the third callback argument, which is true only here.
                    if (!isCheckEULA)
                    {
                        MainWindowViewModel.Instance.IsAddingCloudPack = false;
                        IsProcessing = false;
                        completeAction?.Invoke(false, "no eula", true);
                    }
                    else
                    {
                        // Opens the EULA view and continues in its close handler. On acceptance,
                        // the whole method runs again with the same arguments, so every check
                        // above is repeated.
                        EULAView.Instance.SKU = SKU;
                        EULAView.Instance.CloseAction += () =>
                        {
                            isAgree = EULAWindowViewModel.Instance.IsAgree;
                            if (!isAgree)
                            {
                                MainWindowViewModel.Instance.IsAddingCloudPack = false;
                                IsProcessing = false;

                                completeAction?.Invoke(false, "no eula", false);
                            }
                            else
                            {
                                IsProcessing = false;
                                AddRemoveFromDB(isCheckEmpty, completeAction, isCheckEULA);
                            }
                        };
                        EULAWindowViewModel.Instance.IsBBC = isBBC;
                        EULAWindowViewModel.Instance.VendorEmail = VendorEmail;
                        EULAWindowViewModel.Instance.SetEULAText(Company, LicenseWindowViewModel.Instance.UserEmail, EULAWindowViewModel.Instance.VendorEmail);
                        MainWindowViewModel.Instance.IsVisibleEULAView = true;
                        EULAView.Instance.EULAWindow_Opened();
                    }
                    // The add stops here until the EULA view closes.
                    return;
                }
                else
                {
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        // The EULA file is keyed by the part of the SKU before the first '-'. For
                        // example, "ABC-001" becomes "ABC.rtf". It is fetched in the background
                        // only if it is missing, and the add below does not wait for it.
                        var sku = SKU.Split('-')[0];
                        var filePath = Path.Combine(Utils.GetAppCPMUserEULAPath(LicenseWindowViewModel.Instance.LoginId), $"{sku}.rtf");
                        if (!File.Exists(filePath))
                        {
                            CPM.CPManager.DownloadEULA(sku, LicenseWindowViewModel.Instance.GetServerName(), LicenseWindowViewModel.Instance.LoginId);
                        }
                    });
                }
            }

            // Every price other than "Free", including null and "0", takes the cached-or-download
            // path.
            if (Price != "Free")
            {
                var serverName = LicenseWindowViewModel.Instance.GetServerName();

                var fullPath = Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId);

                // The local file name is the SKU encrypted with the login id, with each run of
                // characters that are invalid in file names replaced by "_". For example, "a/b"
                // becomes "a_b".
                var sku = Encryption.Encrypt(SKU, LicenseWindowViewModel.Instance.LoginId);

                sku = String.Join("_", sku.Split(Path.GetInvalidFileNameChars()));

                var path = Path.Combine(fullPath, $"{sku}.db");

                // If the file is not cached yet, it is downloaded first. Otherwise the cached file
                // is added straight away.
                if (!File.Exists(path))
                {
                    IsProcessing = true;
                    IsShowHide = true;
                    ProcessingTitle = "Downloading Database...";
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        CPM.CPManager.DownloadDB(serverName, LicenseWindowViewModel.Instance.LoginId, SKU, fullDbPath =>
                        {
                            // A download counts as successful only when the returned path is
                            // non-empty and the file exists.
                            if (fullDbPath.Length > 0 && File.Exists(fullDbPath))
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessingTitle = "Adding...");
                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    // Returns the new cloud pack id. Title and Description are
                                    // passed as non-null.
                                    var idCloudPack = await dbProvider.AddCPDBToCurrentDB(fullDbPath, serverName, Title!, SKU, DownloadPath, Company, PurchasedDate, Description!, "", LicenseWindowViewModel.Instance.LoginId);
                                    Thread.Sleep(1000);

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                                    {
                                        // Id is replaced only by a positive id. Model is then
                                        // loaded, and completeAction runs after that load, so
                                        // callers see Model filled.
                                        if (idCloudPack > 0) Id = idCloudPack.ToString();
                                        IsShowHide = true;
                                        IsProcessing = false;
                                        ProcessingTitle = Description;
                                        // Only SKUs starting with "ABS" show the remove button
                                        // after an add.
                                        if (SKU.StartsWith("ABS")) IsVisibleRemove = true;
                                        var provider = ((App)Avalonia.Application.Current!).GetDBProvider();
                                        if (provider is not null)
                                        {
                                            Model = await provider.OnGetCloudPackAsync(idCloudPack);
                                        }
                                        completeAction?.Invoke(true, "added", false);
                                        MainWindowViewModel.Instance.IsAddingCloudPack = false;
                                        if (isCheckEmpty)
                                        {
                                            PeekTreeViewModel.Instance.CheckIsEmptyDB();
                                        }
                                    });
                                });
                            }
                            else
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    ProcessingTitle = Description;
                                    IsProcessing = false;
                                    IsShowHide = false;
                                    IsVisibleRemove = false;
                                    _ = Utils.ShowInfoMessage(LogEventType.Warning, $"'{Title}' Download Error: ", "Retry downloading this CloudPack again later.", 0);
                                    completeAction?.Invoke(false, "downloading error", false);
                                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                                    if (isCheckEmpty)
                                    {
                                        PeekTreeViewModel.Instance.CheckIsEmptyDB();
                                    }
                                });
                            }
                        });
                    });
                }
                else
                {
                    IsProcessing = true;
                    IsShowHide = true;
                    ProcessingTitle = "Adding...";
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        // Same add-and-finish sequence as after a download, but it uses the cached
                        // file path.
                        var idCloudPack = await dbProvider.AddCPDBToCurrentDB(path, serverName, Title!, SKU, DownloadPath, Company, PurchasedDate, Description!, "", LicenseWindowViewModel.Instance.LoginId);
                        Thread.Sleep(1000);

                        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                        {
                            if (idCloudPack > 0) Id = idCloudPack.ToString();
                            IsShowHide = true;
                            IsProcessing = false;
                            ProcessingTitle = Description;
                            if (SKU.StartsWith("ABS")) IsVisibleRemove = true;
                            var provider = ((App)Avalonia.Application.Current!).GetDBProvider();
                            if (provider is not null)
                            {
                                Model = await provider.OnGetCloudPackAsync(idCloudPack);
                            }
                            completeAction?.Invoke(true, "added", false);
                            MainWindowViewModel.Instance.IsAddingCloudPack = false;
                            if (isCheckEmpty)
                            {
                                PeekTreeViewModel.Instance.CheckIsEmptyDB();
                            }
                        });
                    });
                }
            }
            else if (Price == "Free")
            {
                IsProcessing = true;
                if (!string.IsNullOrEmpty(LicenseWindowViewModel.Instance.LoginId))
                {
                    var freeDBPath = Utils.GetAppCPMUserFreeDBPath(LicenseWindowViewModel.Instance.LoginId);
                    IsShowHide = true;
                    ProcessingTitle = "Downloading Database...";

                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        var aggAppId = SKU;

                        // IsOlder is passed as the request flag here. After a successful add it is
                        // reset to false.
                        CPM.CPManager.DownloadNewFreeDB(LicenseWindowViewModel.Instance.GetServerName(), LicenseWindowViewModel.Instance.LoginId, aggAppId, PurchasedDate, IsOlder, async fullDbPath =>
                        {
                            var serverName = LicenseWindowViewModel.Instance.GetServerName();

                            // As in OnUpdateDB, only the existence of the returned file decides
                            // between adding and reporting an error.
                            if (File.Exists(fullDbPath))
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessingTitle = "Adding...");

                                // Awaited inside the download callback, so the add runs on
                                // whichever thread the callback is invoked on. The final state is
                                // then applied on the main thread.
                                long idCloudPack = await dbProvider.AddCPDBToCurrentDB(fullDbPath, serverName, Title!, SKU, DownloadPath, Company, PurchasedDate, Description!, "", LicenseWindowViewModel.Instance.LoginId);
                                Thread.Sleep(1000);

                                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                                {
                                    if (idCloudPack > 0) Id = idCloudPack.ToString();
                                    IsShowHide = true;
                                    IsProcessing = false;
                                    IsOlder = false;
                                    ProcessingTitle = Description;

                                    var provider = ((App)Avalonia.Application.Current!).GetDBProvider();
                                    if (provider is not null)
                                    {
                                        Model = await provider.OnGetCloudPackAsync(idCloudPack);
                                    }
                                    completeAction?.Invoke(true, "added", false);
                                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                                    if (isCheckEmpty)
                                    {
                                        PeekTreeViewModel.Instance.CheckIsEmptyDB();
                                    }
                                });
                            }
                            else
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    IsShowHide = false;
                                    IsProcessing = false;
                                    ProcessingTitle = Description;
                                    _ = Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:", "Try again in a few minutes.", 0);
                                });
                            }
                        });
                    });
                }
            }
        }
    }
}
