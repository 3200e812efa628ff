/*
 * Backs a window with two commands. Each command closes the window through CloseAction and then
 * sets three enable flags on the shared InfoStripViewModel instance to true. The unlock command
 * first opens a fixed web address.
 */
using System;
using System.IO;
using System.Reactive;
using System.Windows.Input;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;

namespace elvezo.ViewModels;

public class WindowCreatorFeatureViewModel : ReactiveObject
{
  /// <summary>
  /// Overwritten by every constructor call, so it refers to the most recently created view model.
  /// </summary>
  public static WindowCreatorFeatureViewModel Instance;
  /// <summary>
  /// Set by whoever shows the window; the null-conditional call lets the flags still be set when it
  /// is unassigned.
  /// </summary>
  public Action CloseAction;
  private string _Feature = "Name:";

  public WindowCreatorFeatureViewModel()
  {
    UnlockCommand = ReactiveCommand.Create(OnUnlockCommand);
    CloseCommand = ReactiveCommand.Create(OnCloseCommand);
    Instance = this;
  }

  public string Feature
  {
    get => _Feature;
    set => this.RaiseAndSetIfChanged(ref _Feature, value);
  }


  public ICommand UnlockCommand { get; }

  public ICommand CloseCommand { get; }

  private void OnUnlockCommand()
  {
    var uri = "https://vendor.example/unlock/";
    Utils.OpenUrl(uri);
    CloseAction?.Invoke();
    Tools.InfoStripViewModel.Instance.EnableElvezoConnect = true;
    Tools.InfoStripViewModel.Instance.EnableMS = true;
    Tools.InfoStripViewModel.Instance.EnableTC = true;
  }

  private void OnCloseCommand()
  {
    CloseAction?.Invoke();
    Tools.InfoStripViewModel.Instance.EnableElvezoConnect = true;
    Tools.InfoStripViewModel.Instance.EnableMS = true;
    Tools.InfoStripViewModel.Instance.EnableTC = true;
  }
}
