/*
 * Prepares and starts a node-tree copy from the results view. It clears the node-tree column
 * filter, builds every result item, moves the results to the selected sound's path, optionally
 * awaits the transfer dialog, then loads transfer translations and default values. The selected
 * tag models are numbered by their tag-list position and checked for cloud placeholders, and any
 * found are downloaded behind a warning info bar using a token from the shared
 * _cloudTransferCancellationSource field. After a complete download the method runs again from the
 * top. completedAction is invoked only by a pass that found no cloud files or had some downloads
 * fail.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Theme.UI.Controls;
using elvezo.Tools;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static elvezo.Themes.StaticResourcesKey;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    public async Task CopyFileForNodeTree(Action completedAction)
    {
        // Clear the column filter first to trigger the full list update
        ResultsViewModel.Instance.NodeTreeFilterColumn = null;

        // Use ForceCreateAllItems instead of InitList for better performance
        ResultsViewModel.Instance.ForceCreateAllItems();

        // Only FilePath of the built object is read below; with no selected sound the path,
        // category and subcategory all come from the ?? fallbacks.
        var searchSurr = SearchSurroundVMBuilder.NewInstance()
                                               .WithFilePath(ResultsViewModel.Instance.SelectedSound?.FilePath ?? "")
                                               .WithCategory(ResultsViewModel.Instance.SelectedSound?.Category ?? "")
                                               .WithSubCategory(ResultsViewModel.Instance.SelectedSound?.SubCategory ?? "")
                                               .WithResultsUpDownValue(500)
                                               .WithResultsTopMaxValue(500)
                                               .WithResultsBottomMaxValue(500)
                                               .Build();

        ResultsViewModel.Instance.HandleMoveToSoundFilePath(searchSurr.FilePath!);

        if (AppSettings.AlwaysOpenTransferDialog == AppSettings.DontOpenTransferDialog)
        {
            // The flag stays false for the whole time the dialog is awaited and is set back to
            // true only after it closes.
            _isTransalationLoaded = false;
            await OpenTransferDialogAsync();
            _isTransalationLoaded = true;
        }
        TranslationSrc.LoadTransferTranslations(this);

        SelectDefaultValues(true);

        _cloudTransferCancellationSource = new CancellationTokenSource();
        var ct = _cloudTransferCancellationSource.Token;

        var selectedTagModels = new List<TagModel>();
        if (TagListViewModel.Instance.SelectedItems != null)
        {
            foreach (var item in TagListViewModel.Instance.SelectedItems)
            {
                if (item is TagModel tagModel)
                {
                    int index = TagListViewModel.Instance.TagModels.IndexOf(tagModel);
                    if (index >= 0)
                    {
                        // Example: a tag at index 4 gets "005"; PadLeft never truncates, so index
                        // 999 gives "1000". A tag not found in TagModels keeps whatever TvNumber
                        // it had.
                        tagModel.TvNumber = (index + 1).ToString().PadLeft(3, '0');
                    }

                    if (tagModel.ExecuteTag.SoundDB != null)
                    {
                        tagModel.SoundPath = tagModel.ExecuteTag.SoundDB.SoundName;
                    }

                    selectedTagModels.Add(tagModel);
                }
            }
        }

        var infoBar = new BHInfoBar()
        {
            IsOpen = true,
            IsClosable = false,
            Title = TranslationSrc.Get("InfoBar_CloudDownloading"),
            Severity = MessageType.Warning
        };

        // Check for cloud files and download them first
        var cloudFiles = CloudHandlerHelper.GetCloudFiles(selectedTagModels);
        // With no cloud files the method skips the download block and goes straight to
        // completedAction.
        if (cloudFiles.Count > 0)
        {
            Utils.MainInfoBar.Children.Add(infoBar);
            var reenter = false;

            try
            {
                var (success, failedTagModels) = await DownloadCloudFilesForTransfer(cloudFiles, infoBar, ct);

                // The info bar is a UI control, so hiding it must run on the UI thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();
                    if (failedTagModels.Count > 0)
                    {
                        Utils.DeepLogWrite($"Skipped {failedTagModels.Count} failed cloud file(s), proceeding with node tree copy");
                    }
                });
                // Failed placeholders would be found again on re-entry, so re-entry follows
                // only a complete download; otherwise the copy proceeds directly.
                reenter = failedTagModels.Count == 0;
            }
            catch (OperationCanceledException)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();
                    Utils.SetMark("Cloud Download Cancelled");
                });
                // A cancelled download ends the method without invoking completedAction; any other
                // download error below does the same after logging.
                return;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Cloud download error: " + ex.Message);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();
                    Utils.SetMark("Cloud Download Failed");
                });
                return;
            }
            finally
            {
                // The source is released before any re-entry, so the second pass creates a fresh
                // one at its own start and never holds a disposed token.
                _cloudTransferCancellationSource?.Dispose();
                _cloudTransferCancellationSource = null;
            }

            if (reenter)
            {
                // The second pass repeats every preparation step, including the optional dialog,
                // and the return keeps completedAction from being invoked twice.
                await CopyFileForNodeTree(completedAction);
                return;
            }
        }

        completedAction?.Invoke();
    }
}
