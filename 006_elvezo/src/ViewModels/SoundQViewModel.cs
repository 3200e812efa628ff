/*
 * A sound entry that carries an identifier plus preview, download, artwork and waveform addresses.
 * Each setter goes through ReactiveUI's RaiseAndSetIfChanged, so bound views are notified only
 * when a value actually changes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using elvezo.Database;
using elvezo.Views;
using ReactiveUI;

namespace elvezo.ViewModels;

[Serializable]
public class SoundQViewModel : SoundViewModel
{
  /// <summary>
  /// Backing fields start as empty strings rather than null.
  /// </summary>
  private string _qId = "";
  private string _previewUrl = "";
  private string _downloadUrl = "";
  private string _artworkUrl = "";
  private string _waveformImageUrl = "";
  private string _waveformDataUrl = "";

  public SoundQViewModel()
  {
  }

  public string qId
  {
    get => _qId;
    set => this.RaiseAndSetIfChanged(ref _qId, value);
  }

  public string previewUrl
  {
    get => _previewUrl;
    set => this.RaiseAndSetIfChanged(ref _previewUrl, value);
  }

  public string downloadUrl
  {
    get => _downloadUrl;
    set => this.RaiseAndSetIfChanged(ref _downloadUrl, value);
  }

  public string artworkUrl
  {
    get => _artworkUrl;
    set => this.RaiseAndSetIfChanged(ref _artworkUrl, value);
  }

  public string waveformImageUrl
  {
    get => _waveformImageUrl;
    set => this.RaiseAndSetIfChanged(ref _waveformImageUrl, value);
  }

  public string waveformDataUrl
  {
    get => _waveformDataUrl;
    set => this.RaiseAndSetIfChanged(ref _waveformDataUrl, value);
  }

  /// <summary>
  /// Returns the download address, or an empty string if none was set.
  /// </summary>
  public override string GetFullPath()
  {
    return downloadUrl;
  }
}
