/*
 * Backs a window that shows a Feature text and offers two commands, unlock and close. The most
 * recently constructed instance is published in the static Instance field. Both commands run
 * CloseAction if one is set and then set three enable flags on the InfoStripViewModel singleton to
 * true; the unlock command first opens a fixed web address.
 */
using System;
using System.Windows.Input;
using Avalonia.Interactivity;
using ReactiveUI;
using System.Reactive;
using elvezo.Helper;
using FluentAvalonia.UI.Windowing;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels;

    public class WindowNotAllowedFeatureViewModel :  ReactiveObject
    {
        public static WindowNotAllowedFeatureViewModel Instance;
        
        private string _Feature = "Name:";
        public string Feature { 
                get { return _Feature; }
                set { this.RaiseAndSetIfChanged(ref _Feature, value); } }

        
           public ICommand UnlockCommand { get; }
        public ICommand CloseCommand { get; }

        public WindowNotAllowedFeatureViewModel()
        {
            UnlockCommand    = ReactiveCommand.Create(OnUnlockCommand);
            CloseCommand    = ReactiveCommand.Create(OnCloseCommand);

            Instance = this;
        }
        
        /// <summary>
        /// Assigned by whoever shows the window; if it stays null, both commands still set the
        /// flags but close nothing.
        /// </summary>
        public System.Action? CloseAction;

        private void OnUnlockCommand()
        {
            Utils.OpenUrl("https://vendor.example/unlock/");
            CloseAction?.Invoke();
            InfoStripViewModel.Instance.EnableElvezoConnect = true;
            InfoStripViewModel.Instance.EnableMS = true;
            InfoStripViewModel.Instance.EnableTC = true;
        }

        private void OnCloseCommand()
        {
            CloseAction?.Invoke();
            InfoStripViewModel.Instance.EnableElvezoConnect = true;
            InfoStripViewModel.Instance.EnableMS = true;
            InfoStripViewModel.Instance.EnableTC = true;
        }

    }
