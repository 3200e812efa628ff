using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>The small cross in a panel's corner: clicking it runs CloseAction.</summary>
    public class CloseControl : Button
    {
        public static readonly StyledProperty<bool> IsViewProperty =
            AvaloniaProperty.Register<CloseControl, bool>(nameof(IsView));

        public CloseControl()
        {
            Width = 24;
            Height = 24;
            Padding = new Thickness(6);
            Content = new Path
            {
                Data = Geometry.Parse("M0,0 L10,10 M10,0 L0,10"),
                StrokeThickness = 1.5,
                Stretch = Stretch.Uniform,
                [!Shape.StrokeProperty] = this[!ForegroundProperty]
            };
        }

        protected override Type StyleKeyOverride => typeof(Button);

        /// <summary>Set by views that show the control inside a view (rather than a window of its own).</summary>
        public bool IsView { get => GetValue(IsViewProperty); set => SetValue(IsViewProperty, value); }

        /// <summary>Run when the cross is clicked.</summary>
        public Action CloseAction { get; set; }

        protected override void OnClick()
        {
            base.OnClick();
            CloseAction?.Invoke();
        }
    }
}
