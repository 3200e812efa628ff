// Stand-in for FluentAvalonia 2.x icon sources (FluentAvalonia.UI.Controls): descriptions of an icon that menu
// items, command bar buttons and navigation items turn into an icon control.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FluentAvalonia.UI.Controls
{
    public abstract class IconSource : AvaloniaObject
    {
        /// <summary>A new control that draws this icon.</summary>
        public abstract Control CreateIconElement();
    }

    public class PathIconSource : IconSource
    {
        public static readonly StyledProperty<Geometry> DataProperty =
            AvaloniaProperty.Register<PathIconSource, Geometry>(nameof(Data));

        public Geometry Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }

        public override Control CreateIconElement() => new PathIcon { Data = Data };
    }

    public class ImageIconSource : IconSource
    {
        public static readonly StyledProperty<IImage> SourceProperty =
            AvaloniaProperty.Register<ImageIconSource, IImage>(nameof(Source));

        public IImage Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        public override Control CreateIconElement() => new Image { Source = Source, Width = 16, Height = 16 };
    }
}
