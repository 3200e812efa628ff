using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.Views;
using elvezo.MenuBinding;
using elvezo.Models.Options;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using Dock.Avalonia.Controls;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using elvezo.Model.Menu;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using System.Reactive.Concurrency;
using Avalonia.Controls.Presenters;
using Avalonia.Metadata;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.Views.Documents;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Security.Policy;
using Avalonia.Media.Immutable;
using Avalonia.Remote.Protocol;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Options;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using elvezo.MenuBinding;
using elvezo.Model.Enum;
using Avalonia.Threading;
using elvezo.Model.Menu;
using elvezo.License;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using FluentAvalonia.UI.Controls;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    public void OnRemoveOfflineMedia()
    {
        if (Instance.IsDBProcessing())
            return;

        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.EditDatabase))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.EditDatabase);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", message);
            return;
        }

        soundPlayer.Pause();
        var dbProvider = ((App)Application.Current).GetDBProvider();
        var strTitle = "Detecting Offline Media:";
        var strText = "Scanning Records...";
        var isCancel = false;
        // The cancel callback only sets isCancel, which the scan loop reads before each row.
        ShowProgressDialog(strTitle, strText, "scanning...", false, () => isCancel=true);
        ProgressDialogIsEnableCancel = false;
        var missingids = new List<long>();
        // Scanning runs on the task pool. Every dialog update goes back through
        // RxApp.MainThreadScheduler.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // @Performance-Sensitive: use a simple select (only 4 specified columns to retrieve)
            var inRows = dbProvider.Sound.AsNoTracking().Select(s => new { s.Id, s.Filename, s.FileModified, s.IsVirtual }).ToList();
            var idCount = (long)inRows.Count;
            foreach (var inRow in inRows)
            {
                if (isCancel)
                    break;

                // Virtual records (IsVirtual not 0) are never checked on disk. Only rows with
                // IsVirtual == 0 can be reported missing.
                if (inRow.IsVirtual == 0 && !File.Exists(inRow.Filename))
                    missingids.Add(inRow.Id);

                var id = inRow.Id;
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    ProgressDialogModel.Text1 = $"Filenames Checked: {id} of {idCount}";
                    ProgressDialogModel.Text2 = $"Offlines Detected: {missingids.Count}";
                    // Progress is the row's Id, not its position, set against the row count. With
                    // Ids 1 to 500 and 500 rows, the last row shows 500 of 500.
                    ProgressDialogModel.Progress = id;
                    ProgressDialogModel.ProgressMax = idCount;
                });
            }

            // Blocks this pool thread until both view models exist, polling every 300 ms with no
            // time limit, because the result step below calls NodeTreeViewModel.Instance.
            while (GridTabControlViewModel.Instance == null || NodeTreeViewModel.Instance == null)
            {
                Thread.Sleep(300);
            }

            RxApp.MainThreadScheduler.Schedule(() =>
            {
                HideProgressDialog();
                
                string missingFilenames = ""; 
                if (missingids.Count > 0)
                {
                    // Full records are loaded only when something is missing, just to collect
                    // their filenames one per line.
                    var missingsounds = dbProvider.Sound.Where(s => missingids.Contains(s.Id)).ToList();
                    missingsounds.ForEach(m => missingFilenames += m.Filename + "\n");
                }
                
                var okmessage = ((missingids.Count == 0) ? "Totally fine. None were missing.\n\n" : ""); 
                // Only 1 to 99 missing records add the Offline node. Zero and 100 or more both
                // take the else branch and show its info message.
                if (missingids.Count > 0 && missingids.Count < 100)
                {
                    NodeTreeViewModel.Instance.AddOfflineNodeTreeOption();
                }
                else
                {
                    okmessage += $"Aborted Adding the Offlines Node in the NodeTree.\n\nYou are trying to add {missingids.Count} missing records and we assumed that can't be right as a Node.";

                    Utils.ShowInfoMessage($"{missingids.Count} Offline(s) NOT ADDED to your NodeTree", okmessage, 30000, true);

                    // At 100 or more, the filenames are written to RemoveOfflineRecords.txt in the
                    // scripts folder, replacing any earlier file of that name.
                    if (missingids.Count > 0 && missingids.Count >= 100)
                    {
                        var docPath = Utils.GetScriptsFolder("/RemoveOfflineRecords.txt");
                        
                        File.WriteAllText(docPath, missingFilenames);
                        
                        var message = $"We don't think those should be ALL Orphans, that's too many to be added as children AND we don't like to crash or freeze the program...\n\n";
                        message += $"You need to go to '{Utils.GetScriptsFolder()}' and look at the\n";
                        message += $"'RemoveOfflineRecords.txt' document to see what Sound Ids\n";
                        message += $"were NOT found to be associated with an existing file.\n\n";
                        message += $"You can manually remove all {missingids.Count} of those Missing File reords with lua scripts";

                        Utils.ShowMessage(LogEventType.Warning, $"{missingids.Count} Offlines. That's Too Many to Display.", message);
                    }
                }
                return;
            });
            return;
        });
    }
}
