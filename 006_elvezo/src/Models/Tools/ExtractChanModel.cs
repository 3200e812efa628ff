/*
 * Holds the label and the arrow-shaped outline of one extracted channel tab. The constructor names
 * the tab from the track name, or "TRK" plus the channel number when the name is empty. It then
 * measures its own label and every entry already in WaveformViewModel.Instance.extractedChans, and
 * builds one polygon from the widest label. That polygon and width are written onto every existing
 * entry, so all tabs share the same size. The constructor does not add itself to that collection.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;

namespace elvezo.Models.Tools
{
    public class ExtractChanModel : ReactiveObject
    {
        private int _nChannelNum;
        private string _strChannelName = "";
        private Avalonia.Thickness _extractedChansMargin = new Avalonia.Thickness(0, 0, 0, 0);
        private int _extractChanBtnPanelHeight = 28;
        private ObservableCollection<Point> _polyPoints;
        private int _nChannelNameWidth;

        public int nChannelNum
        {
            get { return _nChannelNum; }
            set { this.RaiseAndSetIfChanged(ref _nChannelNum, value); }
        }
        public ObservableCollection<Point> polyPoints
        {
            get { return _polyPoints; }
            set { this.RaiseAndSetIfChanged(ref _polyPoints, value); }
        }
        public int nChannelNameWidth
        {
            get { return _nChannelNameWidth; }
            set { this.RaiseAndSetIfChanged(ref _nChannelNameWidth, value); }
        }

        public string strChannelName
        {
            get => _strChannelName;
            set => this.RaiseAndSetIfChanged(ref _strChannelName, value);
        }

        /// <summary>
        /// The short name is at most the first 16 characters: a 20-character name loses its last 4,
        /// and shorter names are returned whole.
        /// </summary>
        public string strShortChannelName
        {
            get { return strChannelName.Substring(0, Math.Min(strChannelName.Length, 16)); }
        }

        public Avalonia.Thickness extractedChansMargin
        {
            get => _extractedChansMargin;
            set => this.RaiseAndSetIfChanged(ref _extractedChansMargin, value);
        }
        public int extractChanBtnPanelHeight
        {
            get => _extractChanBtnPanelHeight;
            set => this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value);
        }

        public ExtractChanModel(int p_nChannelNum)
        {
            nChannelNum = p_nChannelNum;
            string chanName = MainWindowViewModel.Instance.GetTrackName(p_nChannelNum, true);
            if (chanName == "")
            {
                strChannelName = "TRK" + nChannelNum.ToString();
            }
            else
            {
                strChannelName = chanName;
            }

            if (WaveformViewModel.Instance != null)
            {
                _extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;
            }

            // The width is the label measured at size 10 plus 5 of padding, truncated to an
            // integer; the loop below raises it to the widest existing label.
            int nChanBtnWidth = (int)Utils.MeasureString(strChannelName, 10) + 5;
            int nCount = WaveformViewModel.Instance.extractedChans.Count;
            for (int i = 0; i < nCount; i++)
            {
                int nCurBtnWidth = (int)Utils.MeasureString(WaveformViewModel.Instance.extractedChans[i].strChannelName, 10) + 5;
                if (nChanBtnWidth < nCurBtnWidth)
                {
                    nChanBtnWidth = nCurBtnWidth;
                }
            }

            // The outline has a left tip at (0,9), slanted edges to x=8, a height of 18 and a
            // right edge at width + 21; for a width of 60 the right edge lies at x=81.
            var points = new ObservableCollection<Point>();
            points.Add(new Point(0, 9));
            points.Add(new Point(8, 0));
            points.Add(new Point(nChanBtnWidth + 21, 0));
            points.Add(new Point(nChanBtnWidth + 21, 18));
            points.Add(new Point(8, 18));
            polyPoints = points;
            nChannelNameWidth = nChanBtnWidth;
            // Every existing entry receives the same point collection instance, so changing the
            // points of one tab changes them on all tabs.
            for (int i = 0; i < nCount; i++)
            {
                WaveformViewModel.Instance.extractedChans[i].polyPoints = points;
                WaveformViewModel.Instance.extractedChans[i].nChannelNameWidth = nChanBtnWidth;
            }
        }
    }


}
