/*
 * Backs one row of the plugin blacklist. The display name comes from the path given to the
 * constructor, and reason and tooltip are plain bound text. The remove command asks for
 * confirmation before handing FullPath to ProcessViewModel.Instance.RemovePluginFromBlacklist.
 */
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.IO;
using System.Windows.Input;

namespace elvezo.ViewModels.Tools
{
    public class VSTBlacklistItemViewModel : ReactiveObject
    {
        private string _name;
        private string _reason = "";
        private string _tooltip = "";

        public VSTBlacklistItemViewModel(string fullPath, string reason = "", string tooltip = "")
        {
            FullPath = fullPath;
            // Name is derived from the path only here, so a later change to FullPath leaves it as
            // it was.
            _name = Path.GetFileNameWithoutExtension(fullPath);
            _reason = reason;
            _tooltip = tooltip;
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }

        public ICommand RemoveCommand { get; }

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public string Reason
        {
            get => _reason;
            set => this.RaiseAndSetIfChanged(ref _reason, value);
        }

        public string Tooltip
        {
            get => _tooltip;
            set => this.RaiseAndSetIfChanged(ref _tooltip, value);
        }

        private bool _isMouseOver;
        public bool IsMouseOver
        {
            get => _isMouseOver;
            set => this.RaiseAndSetIfChanged(ref _isMouseOver, value);
        }

        public string FullPath { get; set; }

        /// <summary>
        /// Because this is async void, the command returns at once and the removal happens after
        /// the dialog closes.
        /// </summary>
        private async void OnRemove()
        {
            var result = await Utils.ShowQuestion(
                "Remove from Blacklist?",
                $"Do you want to remove '{Name}' from the blacklist?\n\nThis plugin will be included back the next time a plugin scan is performed.",
                false
            );

            // Only the primary button removes the entry; any other result leaves the blacklist
            // unchanged.
            if (result == ContentDialogResult.Primary)
            {
                ProcessViewModel.Instance.RemovePluginFromBlacklist(FullPath);
            }
        }
    }
}
