/*
 * Wraps a single folder remapping rule for the remapping list. It exposes the rule's from path, to
 * path and checked state, writing each straight into the underlying ReMappingItem. Folder pickers
 * fill either path. Apply checks permission and asks for confirmation, then asks the database
 * provider to rewrite stored paths from one folder to the other and refreshes imports and search
 * results. Remove deletes the rule from both the stored options and the parent view model's list.
 */
using Avalonia.Media;
using elvezo.Models.Options;
using FluentAvalonia.UI.Media;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using static elvezo.Models.elvezoOptions;
using elvezo.Models;
using ReactiveUI;
using DynamicData;
using elvezo.Controls;
using Dock.Model.Mvvm.Controls;
using DynamicData.Kernel;
using elvezo.ViewModels.Tools;
using System.IO;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using elvezo.Views;
using elvezo.ViewModels.Documents;
using elvezo.Model;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Helper;


namespace elvezo.ViewModels.Options
{
    public class ReMappingItemViewModel : ReactiveObject
    {
        /// <summary>
        /// This is the options object itself, so edits through the properties below change the
        /// saved rule directly.
        /// </summary>
        public ReMappingItem ReMappingItem;

        public bool IsChecked
        {
            get => ReMappingItem.IsChecked;
            // Unchecked rules are shown at half opacity, and checked ones at full opacity.
            set
            {
                this.RaiseAndSetIfChanged(ref ReMappingItem.IsChecked, value);
                if(value)
                    Opacity = 1;
                else
                    Opacity = 0.5;
            }
        }

        string _OnContentText  = "";
        public string OnContentText
        {
            get => _OnContentText;
            set => this.RaiseAndSetIfChanged(ref _OnContentText, value);
        }
        public string FromText
        {
            get => ReMappingItem.FromText;
            set => this.RaiseAndSetIfChanged(ref ReMappingItem.FromText, value);
        }
        public string ToText
        {
            get => ReMappingItem.ToText;
            set => this.RaiseAndSetIfChanged(ref ReMappingItem.ToText, value);
        }
        double _Opacity = 1;
        public double Opacity
        {
            get => _Opacity;
            set => this.RaiseAndSetIfChanged(ref _Opacity, value);
        }
        bool _IsEnableCommitButton = true;
        public bool IsEnableCommitButton
        {
            get => _IsEnableCommitButton;
            set => this.RaiseAndSetIfChanged(ref _IsEnableCommitButton, value);
        }

        public bool IsMacOS
        {
            get => Utils.IsMacOS();
        }

        public ICommand RemoveCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand OpenFromFolderCommand { get; }
        public ICommand OpenToFolderCommand { get; }

        public ReMappingItemViewModel(ReMappingItem item)
        {
            ReMappingItem = item;

            RemoveCommand = ReactiveCommand.Create<ReMappingItemViewModel>(OnRemove);
            ApplyCommand = ReactiveCommand.Create<ReMappingItemViewModel>(OnApply);
            OpenFromFolderCommand = ReactiveCommand.Create(OnOpenFromFolder);
            OpenToFolderCommand = ReactiveCommand.Create(OnOpenToFolder);
        }

        /// <summary>
        /// The picker opens at the current path only if that folder exists on disk.
        /// </summary>
        async void OnOpenToFolder()
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions { AllowMultiple = false };
            if (ToText.Length > 0)
            {
                if (Directory.Exists(ToText))
                    options.SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(this.ToText);
            }

            var folder = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(options);
            if (folder == null || folder.Count == 0)
                return;

            string? path = elvezo.Helper.Utils.UnescapeDataString(folder[0].Path.AbsolutePath);
            ToText = path;
            if (folder[0].Path.HostNameType != UriHostNameType.Basic)//is Network UNC share name
            {
                ToText = folder[0].Path.LocalPath;
            }
        }

        async void OnOpenFromFolder()
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions { AllowMultiple = false };
            if (FromText.Length > 0)
            {
                if (Directory.Exists(FromText))
                    options.SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(this.FromText);
            }

            var folder = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(options);
            if (folder == null || folder.Count == 0)
                return;

            string? path = elvezo.Helper.Utils.UnescapeDataString(folder[0].Path.AbsolutePath);
            FromText = path;
            if (folder[0].Path.HostNameType != UriHostNameType.Basic)//is Network UNC share name
            {
                FromText = folder[0].Path.LocalPath;
            }
        }

        /// <summary>
        /// The path values come from this instance, not from the command parameter. Nothing is
        /// changed unless the session may manage remapping and the user confirms.
        /// </summary>
        async void OnApply(ReMappingItemViewModel item)
        {
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.ManageRemapping))
            {
                string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ManageRemapping);
                Utils.ShowInfoMessage(LogEventType.Error, "Permission Denied", message);
                return;
            }

            var result = await Utils.ShowQuestion("Commit Remapping changes to the Database?", 
                "Pressing 'YES' will physically Find and Replace the [folder]/[path] fields in the current selected Database " +
                "with these values.  \r\n\r\n" +
                "NOTE: This can NOT be undone unless you reverse the values and press 'Commit' again.\n\r" +
                "Also, this will replace the Import Root [folder]/[path] that matched.", false);
            if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                return;

                // Without a database provider the commit stops silently after the user has
                // confirmed.
                var dBProvider = ((App)(Avalonia.Application.Current))?.GetDBProvider();
            if (dBProvider == null)
                return;
            // The import tree is reloaded only when OnRemapping reports true. The item is then
            // unchecked and the search re-run, so results reflect the rewritten paths.
            if (await dBProvider.OnRemapping(this.FromText, this.ToText))
            {
                NodeTreeViewModel.Instance.ReadImports();
            }

            this.IsChecked = false;
            Utils.ShowInfoMessage(LogEventType.Ok, "Remapping Changes Committed:", "The database was just modified with the updated values");

            ResultsViewModel.Instance.DoSearch(false);
        }

        async void OnRemove(ReMappingItemViewModel item)
        {
            var result = await Utils.ShowQuestion("Remove Remapping Rule?", "Are you sure your want to remove this remapping rule?", false);
            if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                return;

            // The rule is removed from the persisted options and from the displayed list, and then
            // the parent list is refreshed.
            elvezoOptions.Instance.ReMappingOption.ReMappingItems.Remove(item.ReMappingItem);
            ReMappingOptionViewModel.Instance.ReMappingItems.Remove(item);
            ReMappingOptionViewModel.Instance.RefreshReMappingItem(false);
        }
    }
}
