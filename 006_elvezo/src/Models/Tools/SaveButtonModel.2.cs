/*
 * Reactive state for an edit-bar button whose number picks the label and tooltip: 1 overwrite, 2
 * save as, 3 trim, and any other number delete. The tooltips name CMD on macOS and Ctrl elsewhere,
 * as reported by Utils.IsMacOS. As in the channel button, the panel height comes from the waveform
 * view model when one exists. Background comes from ChangeBackground and must be recomputed after
 * Type or the saturation option changes.
 */
using Avalonia;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using FluentAvalonia.UI.Media;
using Avalonia.Media;
using elvezo.Model;
using elvezo.Helper;

namespace elvezo.Models.Tools;

public class SaveButtonModel : ReactiveObject
{
	private int _nSaveNum;
	private string _strSaveName = "";
	private string _strSaveToolTip = "";
	private bool _IsVisible = true, _IsEnabled = true;
	public PeekItemType Type { get; set; } = PeekItemType.FilterName;
	private CornerRadius _saveBtnRadius = new CornerRadius(0, 0, 0, 0);
	private Thickness _BorderThickness = new Thickness(0);
	private double _Opacity = 1.0;
	private Avalonia.Media.IBrush _Background = null;
	/// <summary>
	/// Default of 24 when no waveform view model exists, against 28 in the channel button models.
	/// </summary>
	private int _extractChanBtnPanelHeight = 24;

	public SaveButtonModel(int p_nSaveNum)
	{
		nSaveNum = p_nSaveNum;
		if (nSaveNum == 1)
		{
			strSaveName = "Overwrite";
			strSaveToolTip = Utils.IsMacOS() ? "Overwrite Edited File (CMD+S)" : "Overwrite Edited File (Ctrl+S)";
		}
		else if (nSaveNum == 2)
		{
			strSaveName = "Save As...";
			strSaveToolTip = Utils.IsMacOS() ? "Save File As... (CMD+Shift+S)" : "Save File As... (Ctrl+Shift+S)";
		}
		else if (nSaveNum == 3)
		{
			// The surrounding spaces are part of the label text.
			strSaveName = " Trim ";
			strSaveToolTip = Utils.IsMacOS() ? "Trim to Selection(CMD+Shift+T)" : "Trim to Selection(Ctrl+Shift+T)";
		}
		else
		{
			// Covers every other number, including 0 and negatives.
			strSaveName = "Delete";
			// Same shortcut text on every platform.
			strSaveToolTip = "Delete Selected Region (DEL)";
		}

		if (WaveformViewModel.Instance != null)
			_extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
		ChangeBackground();
	}

	/// <summary>
	/// Leaves the label and tooltip empty and the number at -1.
	/// </summary>
	public SaveButtonModel()
	{
		nSaveNum = -1;

		if (WaveformViewModel.Instance != null)
			_extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
		ChangeBackground();
	}

	public int nSaveNum
	{
		get => _nSaveNum;
		set => this.RaiseAndSetIfChanged(ref _nSaveNum, value);
	}

	public string strSaveName
	{
		get => _strSaveName;
		set => this.RaiseAndSetIfChanged(ref _strSaveName, value);
	}

	public string strSaveToolTip
	{
		get => _strSaveToolTip;
		set => this.RaiseAndSetIfChanged(ref _strSaveToolTip, value);
	}

	public bool IsVisible
	{
		get => _IsVisible;
		set => this.RaiseAndSetIfChanged(ref _IsVisible, value);
	}

	public bool IsEnabled
	{
		get => _IsEnabled;
		set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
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
	
	public CornerRadius saveBtnRadius
	{
		get => _saveBtnRadius;
		set => this.RaiseAndSetIfChanged(ref _saveBtnRadius, value);
	}

	public int extractChanBtnPanelHeight
	{
		get => _extractChanBtnPanelHeight;
		set => this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value);
	}

	/// <summary>
	/// Same saturation rule as the channel button: below 50 adds 0.2, 50 or above subtracts 0.3.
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
