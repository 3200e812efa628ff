#define PROFILE

// Need this for the sharp hook for copying on OSX
#if OSX
using Avalonia.Platform;
#endif

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.Loader;

using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

using ReactiveUI;

using elvezo.Database;
using elvezo.Database.Domain.Entities;

using Dock.Model.Controls;
using Dock.Model.Core;

using elvezo.Helper;

using Microsoft.Extensions.DependencyInjection;
using Avalonia.VisualTree;
using elvezo.Tcp;
using System.Timers;
using elvezo.License;
using Newtonsoft.Json;
using elvezo.ViewModels.Documents;
using FluentAvalonia.UI.Controls;
using System.Text.Json;
using Avalonia.Media;
using Avalonia;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        public enum DatabaseLocationType
        {
            Local,
            Shared,
            Remote
        }

        public enum BuildResult
        {
            Unset = -1,
            Completed = 0,
            ExistingWF = 1,
            FileMissing = 2,
            Cancelled = 3,
            Other = 4,
        }

        /// <summary>
        /// Scans the database for duplicate records and, after the user confirms, removes them.
        /// Requires a valid database provider to be set and displays various notifications during the process.
        /// </summary>
        public void ScanForDuplicates()
        {
            IDBProvider dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is null) return;

            bool isCancel = false;

            ChangeProgressDialogValue(0.0);
            ChangeProgressDialogMsg("Scanning for duplicate records...");
            ShowProgressDialog("Scanning...", ProgressDialogContent, "", false, new Action(() => {
                isCancel = true;
            }));

            List<long>? duplicateIds;

            RxApp.TaskpoolScheduler.Schedule(async () => {
                duplicateIds = await dbProvider.GetDuplicateFileIds((x) => {
                    return GetFullPath(x);
                }, (total, count, duplicateCount) => {
                    RxApp.MainThreadScheduler.Schedule(() => {
                        ChangeProgressDialogMsg($"Total: {total}, Duplicate Count: {duplicateCount}");
                        ChangeProgressDialogValue((double)count / (double)total * 100.0);
                        ProgressDialogIsEnableCancel = true;
                    });
                });

                RxApp.MainThreadScheduler.Schedule(async () => {
                    HideProgressDialog();

                    if (!isCancel)
                    {
                        if(duplicateIds.Count == 0)
                        {
                            Utils.ShowMessage(LogEventType.Info, "Remove Duplicate Records:", "All files were found and no records were needed to be removed.");
                        }

                        if (duplicateIds is not null && duplicateIds.Count > 0)
                        {
                            if (await Utils.ShowQuestion("Duplicate Records Scan Completed:", $"a Total of '{duplicateIds.Count}' Duplicate records were found.\r\nClick 'Yes' to remove them now.  \n" +
                               $"\r\n" +
                               $"\rNOTE: This is a Global Database action and can affect multiple 'Imports'.  To isolate the task to a specific 'Import' right click the 'Import' and choose the same function from its context menu instead.", false) == ContentDialogResult.Primary)
                            {
                                if (dbProvider is not null)
                                {
                                    await dbProvider.OnRemoveSoundWithIds(duplicateIds);
                                }

                                Utils.ShowMessage(LogEventType.Information, "Remove Duplicate Records:", $"{duplicateIds.Count} Duplicates were Removed from the Database.");

                                ResultsViewModel.Instance.DoSearch(false);
                            }
                        }
                    }
                    else
                    {
                        Utils.SetMark($"'Remove Duplicate Records' is Cancelled!");
                    }
                });
            });
        }

        /// <summary>
        /// Checks for the existence of media files asynchronously and updates the user interface accordingly.
        /// </summary>
        /// <remarks>This method initiates an asynchronous search for missing media files using the
        /// current database provider. Upon completion, if any missing files are found, it prompts the user to remove
        /// them and updates the application state. The method also handles user cancellation and provides progress
        /// feedback during the operation.</remarks>
        public void ScanForOfflineMedia()
        {
            IDBProvider dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is null) return;

            bool isCancel = false;

            ChangeProgressDialogValue(0.0);
            ChangeProgressDialogMsg("Scanning for missing files...");
            ShowProgressDialog("Scanning...", ProgressDialogContent, "", false, new Action(() => {
                isCancel = true;
            }));

            List<long>? missingIds;

            RxApp.TaskpoolScheduler.Schedule(async () => {
                missingIds = await dbProvider.GetMissingFileIds((x) => {
                    return GetFullPath(x);
                }, (total, count, missingCount) => {
                    RxApp.MainThreadScheduler.Schedule(() => {
                        ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        ChangeProgressDialogValue((double)count / (double)total * 100.0);
                        ProgressDialogIsEnableCancel = true;
                    });
                });

                RxApp.MainThreadScheduler.Schedule(async () => {
                    HideProgressDialog();

                    if (!isCancel)
                    {
                        if (missingIds.Count == 0)
                        {
                            Utils.ShowMessage(LogEventType.Info, "Remove Missing Records: ", "All files found and no records were needed to be removed.");
                        }

                        if (missingIds is not null
                            && missingIds.Count > 0)
                        {
                            if (await Utils.ShowQuestion($"Scan for Missing Records Completed:", $"a Total of '{missingIds.Count}' Missing records were found.\r\nClick 'Yes' to remove them.\n" +
                                $"\r\n" +
                                $"\rNOTE: This is a Global Database action and can affect multiple 'Imports'.  To isolate the task to a specific 'Import' right click the 'Import' and choose the same function from its context menu instead.", false) == ContentDialogResult.Primary)
                            {
                                await dbProvider.OnRemoveSoundWithIds(missingIds!);

                                Utils.ShowMessage(LogEventType.Information, "Remove Offline Media:", $"{missingIds.Count} records removed from the database.");

                                ResultsViewModel.Instance.DoSearch(false);
                            }
                        }
                    }
                    else
                    {
                        Utils.SetMark($"'Removal of 'Offline Media' was Cancelled.");
                    }
                });
            });
        }

        /// <summary>
        /// Looks up the records whose media files are missing and shows them in the results.
        /// </summary>
        public void FindOfflineMedia()
        {
            IDBProvider dbProvider = ((App)Application.Current).GetDBProvider();
            RxApp.TaskpoolScheduler.Schedule(async () => {
                List<long> missingIds = new List<long>();

                missingIds = await dbProvider.GetMissingFileIds((x) => {
                    return GetFullPath(x);
                }, (total, count, missingCount) => {
                    RxApp.MainThreadScheduler.Schedule(() => {
                        ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        ChangeProgressDialogValue((double)count / (double)total * 100.0);
                        ProgressDialogIsEnableCancel = true;
                    });
                });

                RxApp.MainThreadScheduler.Schedule(async () => {
                    await ResultsViewModel.Instance.DoSearchFromIDs(missingIds.ToArray(), 1);
                    HideProgressDialog();
                });
            });
        }

        /// <summary>
        /// Checks the given local licenses and refreshes them. A single license is checked online
        /// for updates when an internet connection is available.
        /// </summary>
        /// <param name="licenses">A list of license objects representing the local licenses to be checked and potentially updated</param>
        public async void CheckLicense(List<elvezo.License.License> licenses)
        {
            Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 18");
            LicenseWindowViewModel vm = LicenseWindowViewModel.Instance;
            if (vm.SelectedServerIndex == 0)
            {
                if (licenses.Count > 0)
                {
                    Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 19");
                    vm.DefaultSetting();
                }
                return;
            }

            if (licenses.Count == 1)
            {
                if (await Utils.CheckInternetAsync(false))
                {
                    Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 24");
                    elvezo.License.License license = licenses[0];
                    if (license.DeviceType == DEVICE_TYPE.IOS || license.DeviceType == DEVICE_TYPE.IPADOS || license.DeviceType == DEVICE_TYPE.ANDROID
                        || license.DeviceType == DEVICE_TYPE.DESKTOP_NOLICENSE || license.DeviceType == DEVICE_TYPE.DESKTOP_TRIAL)
                    {
                        if (!string.IsNullOrEmpty(license.UserID))
                        {
                            RxApp.TaskpoolScheduler.Schedule(() =>
                            {
                                Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 25");
                                if (!vm.CheckUpdateLicense(license, false).Item1)
                                {
                                    Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 26");
                                    RxApp.MainThreadScheduler.Schedule(() => 
                                    {
                                        Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 27");
                                        vm.OnRefresh(licenses);
                                    });
                                }
                                else
                                {
                                    RxApp.MainThreadScheduler.Schedule(() => { Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 28"); CheckLicense(true); });
                                }
                            });
                            return;
                        }
                    }
                }
            }

            if (licenses.Count > 0)
            {
                Utils.LogWrite(LogEventType.Info, "Boot (Check License) - 29");
                vm.OnRefresh(licenses);
            }
        }
    }
}
