using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace elvezo.Controls
{
    public class EULABox : Control
    {
        private string _xml = string.Empty;
        public string Xml { get => _xml; set { _xml = value; } }
        public Services.RichTextDriver RichTextDriver;

        public EULABox()
        {
            // Keeps the driver's custom drawing inside the control's own area.
            this.ClipToBounds = true;
        }

        public override void Render(DrawingContext context)
        {
            if (RichTextDriver != null)
            {
                try
                {
                    // Push the control's own area (its origin, not its place in the parent) into the driver, then
                    // size the control to its measured height.
                    RichTextDriver.Bounds = new Rect(this.Bounds.Size);
                    var measured = RichTextDriver.MeasuredHeight;
                    this.Height = measured + 20f;
                }
                catch { }

                context.Custom(RichTextDriver);
            }

            // Each render queues another invalidation at background priority, so the control keeps
            // repainting for as long as it is shown.
            Dispatcher.UIThread.InvokeAsync(InvalidateVisual, DispatcherPriority.Background);
        }
    }
}
