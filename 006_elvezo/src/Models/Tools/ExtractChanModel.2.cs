/*
 * Model for an extracted-channel tab whose outline polygon is as wide as the widest name among
 * this channel and every entry already in WaveformViewModel.Instance.extractedChans. The
 * constructor then hands that same polygon and width to every existing entry, so all tabs match.
 * Building one needs both MainWindowViewModel.Instance and WaveformViewModel.Instance set, because
 * the extractedChans loop reads the latter without a null check.
 */
using System.Collections.ObjectModel;
using Avalonia;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.Tools;

public class ExtractChanModel : ReactiveObject
{
    private int _nChannelNum;
    private string _strChannelName = "";
    private ObservableCollection<Point> _polyPoints;
    private int _nChannelNameWidth;
    private Thickness _extractedChansMargin = new Thickness(0, 0, 0, 0);
    private int _extractChanBtnPanelHeight = 28;
    
    public ExtractChanModel(int p_nChannelNum)
    {
        nChannelNum = p_nChannelNum;

        // Unlike the channel button, the name is kept whole: no newline split and no truncation.
        string strTempName = MainWindowViewModel.Instance.GetTrackName(p_nChannelNum, true);
        if (strTempName == "")
            strChannelName = "TRK" + nChannelNum.ToString();
        else
            strChannelName = strTempName;

        if (WaveformViewModel.Instance != null)
            _extractChanBtnPanelHeight = WaveformViewModel.Instance.extractChanBtnPanelHeight;

        // Each name is measured at size 10 plus 5 padding, and the largest width wins.
        int n = (int)Utils.MeasureString(strChannelName, 10) + 5;
        var nSavesCount = WaveformViewModel.Instance.extractedChans.Count;
        for (int i = 0; i < nSavesCount; i++)
        {
            int n1 = (int)Utils.MeasureString(WaveformViewModel.Instance.extractedChans[i].strChannelName, 10) + 5;
            if (n1 > n)
                n = n1;
        }

        // Pentagon 18 high with its point at the left middle; for n = 40 the points are (0,9),
        // (8,0), (61,0), (61,18) and (8,18).
        var polyPoints = new ObservableCollection<Point>();
        polyPoints.Add(new Point(0, 9));
        polyPoints.Add(new Point(8, 0));
        polyPoints.Add(new Point(n + 21, 0));
        polyPoints.Add(new Point(n + 21, 18));
        polyPoints.Add(new Point(8, 18));
        this.polyPoints = polyPoints;

        nChannelNameWidth = n;

        // Every existing entry gets the same collection instance, so a later change to one polygon
        // shows on all of them; this model sets its own copies just above.
        for (int i = 0; i < nSavesCount; i++)
        {
            WaveformViewModel.Instance.extractedChans[i].polyPoints = polyPoints;
            WaveformViewModel.Instance.extractedChans[i].nChannelNameWidth = n;
        }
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

    /// <summary>
    /// At most the first 16 characters, e.g. a 20-character name keeps only its first 16.
    /// </summary>
    public string strShortChannelName => strChannelName.Substring(0, System.Math.Min(strChannelName.Length, 16));

    public ObservableCollection<Point> polyPoints
    {
        get => _polyPoints;
        set => this.RaiseAndSetIfChanged(ref _polyPoints, value);
    }

    public int nChannelNameWidth
    {
        get => _nChannelNameWidth;
        set => this.RaiseAndSetIfChanged(ref _nChannelNameWidth, value);
    }

    public Thickness extractedChansMargin
    {
        get => _extractedChansMargin;
        set => this.RaiseAndSetIfChanged(ref _extractedChansMargin, value);
    }

    public int extractChanBtnPanelHeight
    {
        get => _extractChanBtnPanelHeight;
        set => this.RaiseAndSetIfChanged(ref _extractChanBtnPanelHeight, value);
    }
}
