/*
 * Reactive state for one channel button or the Mono button. The channel constructor builds the
 * label from the main window's track name, so MainWindowViewModel.Instance must be set first. Both
 * constructors copy the panel height from the waveform view model when one exists and then compute
 * Background. ChangeBackground looks up a colour by Type and adjusts its saturation from the
 * personalization options. Nothing else refreshes Background, so it must be called again after
 * Type or the saturation option changes.
 */
using Avalonia;
using FluentAvalonia.UI.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.Tools;

public class ExtractChanButtonModel : ReactiveObject
{
	private int _nChannelNum;
	/// <summary>
	/// Longest label kept; longer names are shortened in the middle by Utils.TruncateMiddle.
	/// </summary>
	private int _nMaxCharacter = 25;
	private string _strChannelName = "";
	private bool _IsVisible = true, _IsVisbleImage = false, _IsEnabled = true;
	/// <summary>
	/// Public field, so assigning it raises no change notification.
	/// </summary>
	public bool IsExtracted = false;
	/// <summary>
	/// Assigning this public field directly skips the notification that the MonoBtnOpacity property
	/// raises.
	/// </summary>
	public double _MonoBtnOpacity = 1.0;
	public PeekItemType Type { get; set; } = PeekItemType.FilterName;
	private CornerRadius _extractChanBtnRadius = new CornerRadius(0, 0, 0, 0);
	private Thickness _BorderThickness = new Thickness(0);
	private double _Opacity = 1.0;
	private Avalonia.Media.IBrush _Background = null;
	private int _extractChanBtnPanelHeight = 28;

	public ExtractChanButtonModel(int p_nChannelNum, string spkOrder)
	{
		nChannelNum = p_nChannelNum;

		string strTempName = MainWindowViewModel.Instance.GetTrackName(nChannelNum, true);
		// An empty track name falls back to spkOrder when that is non-empty, without truncation;
		// otherwise it falls back to "TRK" plus the number, e.g. channel 3 gives "TRK3".
		if (strTempName == "")
		{
			if (spkOrder != "")
				strChannelName = spkOrder;
			else
				strChannelName = "TRK" + nChannelNum.ToString();
		}
		else if (strTempName.Contains("\n"))
		{
			// Only the text before the first newline is kept, e.g. "Kick\nSub" becomes "Kick"
			// before truncation.
			strChannelName = strTempName.Substring(0, strTempName.IndexOf("\n"));
			strChannelName = Utils.TruncateMiddle(strChannelName, _nMaxCharacter);
		}
		else if (strTempName == "1")
		{
			strChannelName = "TRK" + nChannelNum.ToString();
		}
		else
		{
			strChannelName = strTempName;
			strChannelName = Utils.TruncateMiddle(strChannelName, _nMaxCharacter);
		}

		// Without a waveform view model the default height of 28 stays.
		if (WaveformViewModel.Instance != null)
			_extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;

		// Runs last, so the default Type of FilterName picks the colour.
		ChangeBackground();
	}

	/// <summary>
	/// Mono button: channel -1, fixed label and image shown, with no track name lookup.
	/// </summary>
	public ExtractChanButtonModel()
	{
		nChannelNum = -1;
		strChannelName = "Mono";
		IsVisbleImage = true;
		MonoBtnOpacity = 1.0;

		if (WaveformViewModel.Instance != null)
			_extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
		ChangeBackground();
	}

	public int nChannelNum
	{
		get => _nChannelNum;
		set => this.RaiseAndSetIfChanged(ref _nChannelNum, value);
	}

	public string strChannelName
	{
		get => _strChannelName;
		set => this.RaiseAndSetIfChanged(ref _strChannelName, value);
	}

	public bool IsVisible
	{
		get => _IsVisible;
		set => this.RaiseAndSetIfChanged(ref _IsVisible, value);
	}

	public bool IsVisbleImage
	{
		get => _IsVisbleImage;
		set => this.RaiseAndSetIfChanged(ref _IsVisbleImage, value);
	}

	public bool IsEnabled
	{
		get => _IsEnabled;
		set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
	}

	public double MonoBtnOpacity
	{
		get => _MonoBtnOpacity;
		set => this.RaiseAndSetIfChanged(ref _MonoBtnOpacity, value);
	}

	public Thickness BorderThickness
	{
		get => _BorderThickness;
		set => this.RaiseAndSetIfChanged(ref _BorderThickness, value);
	}

	public double Opacity
	{
		get => _Opacity;
		set => this.RaiseAndSetIfChanged(ref _Opacity, value);
	}

	public Avalonia.Media.IBrush Background
	{
		get => _Background;
		set => this.RaiseAndSetIfChanged(ref _Background, value);
	}
	
	public CornerRadius extractChanBtnRadius
	{
		get => _extractChanBtnRadius;
		set => this.RaiseAndSetIfChanged(ref _extractChanBtnRadius, value);
	}

	public int extractChanBtnPanelHeight
	{
		get => _extractChanBtnPanelHeight;
		set => this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value);
	}

	/// <summary>
	/// The integer Saturation option picks the direction: below 50 adds 0.2 to GetSaturationF's
	/// value, 50 or above subtracts 0.3.
	/// </summary>
	public void ChangeBackground()
	{
		float nSaturation = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
		if (elvezoOptions.Instance.PersonalizeOption.Saturation < 50)
			nSaturation += 0.2f;
		else
			nSaturation -= 0.3f;

		Background = new Avalonia.Media.SolidColorBrush(Color2.FromUInt(GeneralDataService.SearchBlockBackgrounds[Type]).SaturatePercent(nSaturation));
	}
}
