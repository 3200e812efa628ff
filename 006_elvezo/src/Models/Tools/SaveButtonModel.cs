/*
 * Holds the view state of one editing-action button. The number passed in picks the label and
 * tooltip, and the tooltip names CMD on macOS and Ctrl elsewhere. The parameterless constructor
 * sets the number to -1 and leaves both texts empty. Both constructors copy the panel height from
 * the waveform view model when it exists and then set the background. That background is built the
 * same way as for the channel-extraction buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Media;
using ReactiveUI;
using System;

namespace elvezo.Models.Tools
{
    public class SaveButtonModel : ReactiveObject
    {
        private int _nSaveNum;
        private string _strSaveName = "";
        private string _strSaveToolTip = "";
        private bool _IsVisible = true;
        private bool _IsEnabled = true;
        private Thickness _BorderThickness = new Thickness(0);
        private double _Opacity = 1;
        private IBrush _Background;

        public PeekItemType Type { get; set; } = PeekItemType.FilterName;
        private CornerRadius _saveBtnRadius = new CornerRadius(0, 0, 0, 0);
        /// <summary>
        /// The default here is 24, not the 28 used by the channel buttons, and it is replaced
        /// whenever a WaveformViewModel instance exists.
        /// </summary>
        private int _extractChanBtnPanelHeight = 24;

        public int nSaveNum 
        {
            get { return _nSaveNum; }
            set { this.RaiseAndSetIfChanged(ref _nSaveNum, value); }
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

        public SaveButtonModel(int p_nSaveNum)
        {
            nSaveNum = p_nSaveNum;
            // Mapping: 1 gives Overwrite, 2 gives Save As..., 3 gives Trim, and any other number,
            // such as 0, 4 or -5, gives Delete.
            if (nSaveNum == 1)
            {
                strSaveName = "Overwrite";
                strSaveToolTip = elvezo.Helper.Utils.IsMacOS() ? "Overwrite Edited File (CMD+S)" : "Overwrite Edited File (Ctrl+S)";
            }
            else if (nSaveNum == 2)
            {
                strSaveName = "Save As...";
                strSaveToolTip = elvezo.Helper.Utils.IsMacOS() ? "Save File As... (CMD+Shift+S)" : "Save File As... (Ctrl+Shift+S)";
            }
            else if (nSaveNum == 3)
            {
                // The spaces around the word are part of the label text.
                strSaveName = " Trim ";
                strSaveToolTip = elvezo.Helper.Utils.IsMacOS() ? "Trim to Selection(CMD+Shift+T)" : "Trim to Selection(Ctrl+Shift+T)";
            }
            else
            {
                strSaveName = "Delete";
                // The Delete tooltip names the DEL key and is the same on every platform.
                strSaveToolTip = "Delete Selected Region (DEL)";
            }

            if (WaveformViewModel.Instance != null)
            {
                _extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
            }
            ChangeBackground();
        }
        public SaveButtonModel()
        {
            // The number -1 skips the label branch entirely, so strSaveName and strSaveToolTip
            // stay as empty strings.
            nSaveNum = -1;
            if (WaveformViewModel.Instance != null)
            {
                _extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
            }
            ChangeBackground();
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
        public IBrush Background 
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
            get { return _extractChanBtnPanelHeight; }
            set { this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value); }
        }
        public void ChangeBackground()
        {
            // The adjustment is the same as on the channel buttons: below a Saturation option of
            // 50 the value gains 0.2, otherwise it loses 0.3; for example 0.5 at Saturation 60
            // becomes 0.2.
            float saturation = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
            if (elvezoOptions.Instance.PersonalizeOption.Saturation < 50)
            {
                saturation += 0.2f;
            }
            else
            {
                saturation -= 0.3f;
            }
            // Calling this again after changing Type or the saturation option repaints the button
            // with a fresh brush.
            Background = new SolidColorBrush(Color2.FromUInt(GeneralDataService.SearchBlockBackgrounds[Type]).SaturatePercent(saturation), 1);
        }
    }
}
