/*
 * Clips a Border's content to a rounded rectangle that is rebuilt whenever the radius or size
 * changes.
 */
using Avalonia;
using Avalonia.Controls;

namespace elvezo.Controls
{
    /// <summary>A Border whose child is clipped to its rounded corners.</summary>
    public class RoundedBorder : Border
    {
        public RoundedBorder()
        {
            // Keeps children inside the bounds even while Clip is null.
            ClipToBounds = true;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == CornerRadiusProperty || change.Property == BoundsProperty)
                UpdateClip();
        }

        private void UpdateClip()
        {
            var r = CornerRadius;
            var rect = new Rect(Bounds.Size);
            // A zero radius drops the geometry. Otherwise the top-left radius is used for both
            // axes.
            Clip = r == default ? null : new Avalonia.Media.RectangleGeometry(rect, r.TopLeft, r.TopLeft);
        }
    }
}
