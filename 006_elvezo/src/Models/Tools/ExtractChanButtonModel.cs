/*
 * Holds the view state of one channel-extraction button, or of the Mono button made by the
 * parameterless constructor. The channel constructor chooses a label from the track name, the
 * speaker order or a "TRK" fallback. Both constructors copy the panel height from the waveform
 * view model when it exists, then colour the button through ChangeBackground. ChangeBackground
 * reads elvezoOptions.Instance, and the channel constructor also reads
 * MainWindowViewModel.Instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Media;
using ReactiveUI;
using System;

namespace elvezo.Models.Tools
{
    public class ExtractChanButtonModel : ReactiveObject
    {
        private int _nChannelNum;
        /// <summary>
        /// This is the length limit passed to TruncateMiddle; only labels taken from a track name
        /// are shortened, not the speaker order or the TRK fallback.
        /// </summary>
        private int _nMaxCharacter = 25;
        private string _strChannelName = "";
        private bool _IsVisible = true;
        private bool _IsVisbleImage;
        /// <summary>
        /// This is a public field, not a property, so setting it raises no change notification for
        /// bindings.
        /// </summary>
        public bool IsExtracted = false;
        private bool _IsEnabled = true;

        /// <summary>
        /// The field is public: writing it directly skips the notification that the MonoBtnOpacity
        /// property raises.
        /// </summary>
        public double _MonoBtnOpacity = 1;
        private Thickness _BorderThickness = new Thickness(0);
        private double _Opacity = 1;
        private IBrush _Background;

        /// <summary>
        /// Type selects the base colour in ChangeBackground; changing it later does not recolour
        /// the button until ChangeBackground runs again.
        /// </summary>
        public PeekItemType Type { get; set; } = PeekItemType.FilterName;
        private CornerRadius _extractChanBtnRadius = new CornerRadius(0, 0, 0, 0);
        /// <summary>
        /// The value 28 stays only when no WaveformViewModel instance exists at construction.
        /// </summary>
        private int _extractChanBtnPanelHeight = 28;

        public int nChannelNum 
        {
            get { return _nChannelNum; }
            set { this.RaiseAndSetIfChanged(ref _nChannelNum, value); }
        }
        public string strChannelName 
        { 
            get => _strChannelName;
            set => this.RaiseAndSetIfChanged(ref _strChannelName, value); 
        }
        
        public ExtractChanButtonModel(int p_nChannelNum, string spkOrder)
        {
            nChannelNum = p_nChannelNum;
            string chanName = MainWindowViewModel.Instance.GetTrackName(nChannelNum, true);
            // Label choice for channel 3: name "" with speaker order "" gives "TRK3", name "" with
            // speaker order "L" gives "L", name "Kick\nRoom" gives "Kick", and name "1" gives
            // "TRK3" whatever the speaker order.
            if (chanName == "") {
                if (spkOrder != "") {
                    strChannelName = spkOrder;
                } else {
                    strChannelName = "TRK" + nChannelNum.ToString();
                }
            } else if ( chanName.Contains("\n") ) {
                // Only the text before the first line break is kept, and that part is then
                // truncated in the middle to at most 25 characters.
                strChannelName = chanName.Substring(0, chanName.IndexOf("\n"));
                strChannelName = elvezo.Helper.Utils.TruncateMiddle(strChannelName, _nMaxCharacter);
            } else if ( chanName == "1" ) {
                strChannelName = "TRK" + nChannelNum.ToString();
            } else {
                strChannelName = chanName;
                strChannelName = elvezo.Helper.Utils.TruncateMiddle(strChannelName, _nMaxCharacter);
            }

            if (WaveformViewModel.Instance != null)
            {
                // The height is copied once here; later changes on the waveform view model do not
                // reach this button.
                _extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
            }
            ChangeBackground();
        }
        public ExtractChanButtonModel()
        {
            // The channel number -1 marks the Mono button, which has no track name lookup.
            nChannelNum = -1;
            strChannelName = "Mono";
            IsVisbleImage = true;
            MonoBtnOpacity = 1;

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
        public IBrush Background 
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
            get { return _extractChanBtnPanelHeight; }
            set { this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value); }
        }
        public void ChangeBackground()
        {
            // The saturation is raised by 0.2 when the Saturation option is below 50 and lowered
            // by 0.3 otherwise; for example 0.4 with Saturation 40 becomes 0.6, and 0.7 with
            // Saturation 70 becomes 0.4.
            float saturation = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
            if (elvezoOptions.Instance.PersonalizeOption.Saturation < 50)
            {
                saturation += 0.2f;
            }
            else
            {
                saturation -= 0.3f;
            }
            // The base colour comes from the SearchBlockBackgrounds entry for Type, is saturated
            // by the adjusted amount, and is painted at full opacity.
            Background = new SolidColorBrush(Color2.FromUInt(GeneralDataService.SearchBlockBackgrounds[Type]).SaturatePercent(saturation), 1);
        }
    }
}
