/*
 * Shows a sync marker whose horizontal position is kept in its left margin, shifted by 9. The
 * constructor hands SetBarVisible to the view model, so both the view model and pointer events on
 * the delete button can show or hide the bar and the button together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using elvezo.ViewModels;
using elvezo.ViewModels.Markers;
using elvezo.Views.Markers;

namespace elvezo.Views.Markers
{
    public partial class SyncView : UserControl
    {
        public int id;
        public SyncView()
        {
            id = -1;
            InitializeComponent();
            var context = this.DataContext as SyncViewModel;
            syncBtn = this.Find<Button>("syncBtn");
            syncBar = this.Find<Rectangle>("syncBar");
            delImg = this.Find<Button>("delImg");
            // The view model can only toggle the bar after this delegate is set.
            context.SetBarVisible = SetBarVisible;
            delImg.PointerMoved += DelImgPointerMoved;
            delImg.PointerExited += DelImgPointerExited;
            ToolTip.SetTip(this, "SYNC");
            syncBtn.Focusable = false;
        }
        public void SetPos(double curPos)
        {
            // A position of 100 gives a left margin of 91, and GetPos adds the 9 back to return
            // 100.
            Margin = new Thickness(curPos - 9, 0, 0, 0);
        }
        public double GetPos()
        {
            return Margin.Left + 9;
        }
        public bool SetBarVisible(bool isVisible)
        {
            // The bar and the delete button always share one visibility state, and the result is
            // always true.
            if (isVisible)
            {
                syncBar.IsVisible = true;
                delImg.IsVisible = true;
            }
            else
            {
                syncBar.IsVisible = false;
                delImg.IsVisible = false;
            }

            return true;
        }
        private void DelImgPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            SetBarVisible(true);
        }
        private void DelImgPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            SetBarVisible(false);
        }
    }
}
