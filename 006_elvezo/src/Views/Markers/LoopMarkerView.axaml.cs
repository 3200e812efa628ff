/*
 * Displays a loop marker as a horizontal bar whose left margin is the loop start and whose width
 * runs to the loop end. The constructor hands the view model delegates for the id, position and
 * width, so the view model reads these values from the view. Position and width change through the
 * setters below. SetBarWidth also moves the delete image, the end button and the dotted line so
 * they follow the bar's right edge. Pointer handlers on the bar, the buttons and the delete image
 * show or hide the delete image and raise or lower the bar's opacity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using elvezo.ViewModels;
using elvezo.ViewModels.Markers;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Media.Transformation;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Media.Immutable;

namespace elvezo.Views.Markers;

public partial class LoopMarkerView : UserControl
{
    /// <summary>
    /// Starts at -1 and is returned to the view model through GetViewId.
    /// </summary>
    public int id;

    public LoopMarkerView()
    {
        this.id = -1;
        InitializeComponent();
        LoopMarkerViewModel vm = this.DataContext as LoopMarkerViewModel;
        vm.GetViewId = GetViewId;
        vm.GetPos = GetPos;
        vm.GetBarWidth = GetBarWidth;
        loopBar = this.Find<Avalonia.Controls.Shapes.Rectangle>("loopBar");
        loopBtn = this.Find<Avalonia.Controls.Button>("loopBtn");
        loopBtn.Focusable = false;
        endBtn = this.Find<Avalonia.Controls.Button>("endBtn");
        endBtn.Focusable = false;
        delImg = this.Find<Avalonia.Controls.Button>("delImg");
        DotLine1 = this.Find<Avalonia.Controls.Shapes.Line>("DotLine1");

        // For a disabled marker no hover handlers are attached, so it never highlights or shows
        // the delete image.
        if (vm.IsDisabled)
        {
            return;
        }

        loopBar.PointerMoved += LoopBarPointerMoved;
        loopBar.PointerExited += LoopBarPointerExited;

        loopBtn.PointerMoved += LoopBtnPointerMoved;
        loopBtn.PointerExited += LoopBtnPointerExited;

        endBtn.PointerMoved += LoopBtnPointerMoved;
        endBtn.PointerExited += LoopBtnPointerExited;

        delImg.PointerMoved += DelImgPointerMoved;
        delImg.PointerExited += DelImgPointerExited;

    }

    public int GetViewId()
    {
        return id;
    }

    public void SetText(string text)
    {
        TextBlock txt = this.Find<TextBlock>("mrkLoopTrigger");
        txt.Text = text;
        ToolTip.SetTip(this, text);
        // Sizes the text block to the text's measured width at size 9, and the tooltip repeats the
        // full text.
        txt.Width = Utils.MeasureString(text, 9);
    }

    public string GetText()
    {
        return this.Find<TextBlock>("mrkLoopTrigger").Text.ToString();
    }

    public void SetBarWidth(double width)
    {
        loopBar.Width = width;

        // All offsets follow the right edge: for width 100 the delete image sits at 77, the end
        // button at 90 and the line at x 99.
        delImg.Margin = new Thickness(width - 23, 5.2, 0, 0);

        endBtn.Margin = new Thickness(width - 10, 5, 0, 0);

        DotLine1.StartPoint = new Point(width - 1, 20);
        DotLine1.EndPoint = new Point(width - 1, 1200);

    }

    public double GetBarWidth()
    {
        return loopBar.Width;
    }

    public void SetPos(double curPos)
    {
        this.Margin = new Thickness(curPos, 0, 0, 0);
    }

    public double GetPos()
    {
        // The marker's position is its left margin.
        return this.Margin.Left;
    }

    public void SetPosWithKeepEnd(double curPos)
    {
        double pos = GetPos();
        // Keeps the end fixed. With pos 50 and width 100 the end is 150, and curPos 30 gives pos
        // 30 and width 120. A curPos at or past 150 is ignored, so the width stays above zero.
        if (curPos >= pos + GetBarWidth())
        {
            return;
        }
        
        SetPos(curPos);
        SetBarWidth(((pos + GetBarWidth()) - curPos));

    }

    public void SetEndPos(double curPos)
    {
        double pos = GetPos();
        // An end before the start is ignored. An end equal to the start gives width 0.
        if (curPos < pos)
            return;
        SetBarWidth(curPos - pos);
    }

    private void LoopBarPointerMoved(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = true;
        loopBar.Opacity = 0.5;
    }

    private void LoopBarPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        loopBar.Opacity = 0.3;
    }

    private void LoopBtnPointerMoved(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = true;
        loopBar.Opacity = 0.5;
    }

    private void LoopBtnPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        loopBar.Opacity = 0.3;
    }

    private void DelImgPointerMoved(object? sender, PointerEventArgs e)
    {
        // Hovering the delete image keeps it shown, so it can still be clicked after the pointer
        // leaves the bar.
        delImg.IsVisible = true;
        loopBar.Opacity = 0.5;
    }

    private void DelImgPointerExited(object? sender, PointerEventArgs e)
    {
        delImg.IsVisible = false;
        loopBar.Opacity = 0.3;
    }
}
