/*
 * Draws a region marker as a bar whose left margin is its start and whose width is its length,
 * with start and end buttons, a delImg button and a vertical dotted line at the end. The
 * constructor gives the view model delegates for reading this view's id, position and bar width,
 * so the view model reads them live from the view. The resize methods call SetPos and SetBarWidth,
 * which keep the child controls aligned to the bar's end. Pointer handlers show delImg and
 * brighten the bar while the pointer is over it.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using elvezo.ViewModels.Markers;

namespace elvezo.Views.Markers;

public partial class RegionMarkerView : UserControl
{
    /// <summary>
    /// Starts at -1 until something else assigns it; GetViewId returns it to the view model.
    /// </summary>
    public int id;

    public RegionMarkerView()
    {
        id = -1;
        InitializeComponent(true);
        var vm = this.DataContext as RegionMarkerViewModel;
        vm.GetViewId = GetViewId;
        vm.GetPos = GetPos;
        vm.GetBarWidth = GetBarWidth;

        rgnBar = this.Find<Avalonia.Controls.Shapes.Rectangle>("rgnBar");
        rgnBtn = this.Find<Avalonia.Controls.Button>("rgnBtn");
        rgnBtn.Focusable = false;
        endBtn = this.Find<Avalonia.Controls.Button>("endBtn");
        endBtn.Focusable = false;
        
        delImg = this.Find<Avalonia.Controls.Button>("delImg");
        DotLine1 = this.Find<Avalonia.Controls.Shapes.Line>("DotLine1");

        // A disabled marker keeps its layout but gets no hover handlers, so hovering never changes
        // delImg or the bar's opacity.
        if (vm.IsDisabled)
        {
            return;
        }

        rgnBar.PointerMoved += RgnBarPointerMoved;
        rgnBar.PointerExited += RgnBarPointerExited;
        rgnBtn.PointerMoved += RgnBtnPointerMoved;
        rgnBtn.PointerExited += RgnBtnPointerExited;
        endBtn.PointerMoved += RgnBtnPointerMoved;
        endBtn.PointerExited += RgnBtnPointerExited;
        delImg.PointerMoved += DelImgPointerMoved;
        delImg.PointerExited += DelImgPointerExited;
    }

    public int GetViewId()
    {
        return id;
    }

    public void SetText(string text)
    {
        var regionTextBlock = this.Find<Avalonia.Controls.TextBlock>("mrkRegionTrigger");
        regionTextBlock.Text = text;

        ToolTip.SetTip(this, text);

        // The block width is the text measured at size 9, plus 0.5.
        regionTextBlock.Width = Utils.MeasureString(text, 9d) + 0.5;
    }

    public string GetText()
    {
        var regionTextBlock = this.Find<Avalonia.Controls.TextBlock>("mrkRegionTrigger");
        return regionTextBlock.Text.ToString();
    }

    public void SetBarWidth(double width)
    {
        rgnBar.Width = width;
        // Children are placed relative to the bar's end: for width 100, delImg sits at 77, endBtn
        // at 90 and the dotted line at x 99.
        delImg.Margin = new Avalonia.Thickness(width - 23, 5.2, 0, 0);
        endBtn.Margin = new Avalonia.Thickness(width - 10, 5, 0, 0);
        DotLine1.StartPoint = new Avalonia.Point(width - 1, 20);
        DotLine1.EndPoint = new Avalonia.Point(width - 1, 1200);
    }

    public double GetBarWidth()
    {
        return rgnBar.Width;
    }

    public void SetPos(double curPos)
    {
        Margin = new Avalonia.Thickness(curPos, 0, 0, 0);
    }

    public double GetPos()
    {
        return Margin.Left;
    }

    public void SetPosWithKeepEnd(double curPos)
    {
        var prevPos = GetPos();
        // Moves the start while the end stays fixed. For position 50 and width 100, curPos 30
        // gives position 30 and width 120. A curPos of 150 or more is ignored, so the width stays
        // above zero.
        if(curPos >= prevPos + GetBarWidth())
            return;

        SetPos(curPos);
        SetBarWidth(prevPos + GetBarWidth() - curPos);
    }

    public void SetEndPos(double curPos)
    {
        var prevPos = GetPos();
        // A new end before the start is ignored, and an end equal to the start gives zero width.
        if (curPos < prevPos)
            return;
        SetBarWidth(curPos - prevPos);
    }

    /// <summary>
    /// This pair matches the button and delImg handler pairs, so moving between these controls
    /// keeps the highlight on.
    /// </summary>
    private void RgnBarPointerMoved(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = true;
        rgnBar.Opacity = 0.5;
    }

    private void RgnBarPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        rgnBar.Opacity = 0.3;
    }

    private void RgnBtnPointerMoved(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = true;
        rgnBar.Opacity = 0.5;
    }

    private void RgnBtnPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        rgnBar.Opacity = 0.3;
    }

    private void DelImgPointerMoved(object? sender, PointerEventArgs e)
    {   
        delImg.IsVisible = true;
        rgnBar.Opacity = 0.5;
    }

    private void DelImgPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        rgnBar.Opacity = 0.3;
    }
}
