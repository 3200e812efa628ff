/*
 * Shows a cue marker placed horizontally by its left margin, with a text label, a bar and a delete
 * button. The constructor looks up the named child controls. When a CueMarkerViewModel is already
 * the DataContext, it hands that view model delegates for reading the view id and toggling the
 * bar. Hovering the delete button shows the bar and the button, and leaving hides both.
 * SetPreviewStyle recolors the label and the dotted lines.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.ViewModels;
using elvezo.ViewModels.Markers;

namespace elvezo.Views.Markers;

public partial class CueMarkerView : UserControl
{
    /// <summary>
    /// Starts at -1, and GetViewId returns whatever value is stored here.
    /// </summary>
    public int id = -1;
    public CueMarkerView()
    {
        InitializeComponent();
        // The delegates are wired only if the DataContext is set when the constructor runs; a
        // later DataContext change does not rewire them.
        if (DataContext is CueMarkerViewModel vm)
        {
            vm.GetViewId = GetViewId;
            vm.SetBarVisible = SetBarVisible;
        }
        cueBtn = this.Find<Button>("cueBtn")!;
        cueBar = this.Find<Rectangle>("cueBar")!;
        delImg = this.Find<Button>("delImg")!;
        delImg.PointerMoved += DelImgPointerMoved;
        delImg.PointerExited += DelImgPointerExited;

        cueBtn.Focusable = false;
    }

    public int GetViewId() => id;

    public void SetText(string text)
    {
        TextBlock? textBlock = this.Find<TextBlock>("mrkCueTrigger");
        textBlock!.Text = text;
        ToolTip.SetTip(this, text);
        // The width is the text measured at size 9, plus 0.5.
        textBlock.Width = Utils.MeasureString(text, 9) + 0.5;
    }

    public string GetText() => this.Find<TextBlock>("mrkCueTrigger")!.Text.ToString()!;

    public void SetPos(double curPos)
    {
        // GetPos undoes the 9 offset: a curPos of 100 gives a Margin.Left of 91, and GetPos
        // returns 100 again.
        Margin = new Avalonia.Thickness(curPos - 9, 0, 0, 0);
    }

    public double GetPos()
    {
        return Margin.Left + 9;
    }

    public bool SetBarVisible(bool isVisible)
    {
        if (isVisible)
        {
            cueBar.IsVisible = true;
            delImg.IsVisible = true;
        }
        else
        {
            cueBar.IsVisible = false;
            delImg.IsVisible = false;
        }
        return true;
    }
    public void SetPreviewStyle()
    {
        var highlightBrush = new SolidColorBrush(Color.FromRgb(110, 170, 224));

        var mrkCueTrigger = this.Find<TextBlock>("mrkCueTrigger");
        if (mrkCueTrigger is not null) mrkCueTrigger.Foreground = highlightBrush;

        var dotLine = this.Find<Avalonia.Controls.Shapes.Line>("DotLine");
        if (dotLine is not null) dotLine.Stroke = highlightBrush;

        var dotLine1 = this.Find<Avalonia.Controls.Shapes.Line>("DotLine1");
        if (dotLine1 is not null) dotLine1.Stroke = highlightBrush;

        delImg.IsVisible = false;
    }

    private void DelImgPointerMoved(object? sender, PointerEventArgs e)
    {
        cueBar.IsVisible = true;
        delImg.IsVisible = true;
    }
    private void DelImgPointerExited(object? sender, PointerEventArgs e)
    {
        cueBar.IsVisible = false;
        delImg.IsVisible = false;
    }
}
