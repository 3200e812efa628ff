using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using elvezo.Services;

namespace elvezo.Controls;

/// <summary>
/// Control for rendering rich text terms of service or EULA documents that utilizes an Avalonia SceneGraph custom draw operation wrapper.
/// </summary>
public class EULABox : Control
{
/// <summary>
/// Internal string backing field for rich-text markup tags.
/// </summary>
private string _xml = string.Empty;

    /// <summary>
    /// Rich text driver that performs the custom drawing.
    /// </summary>
    public RichTextDriver RichTextDriver;

/// <summary>
/// Gets or sets the raw rich-text XML docs string.
/// </summary>
public string Xml
{
get { return _xml; }
set
{
_xml = value;
        }
}

    public EULABox()
    {
        ClipToBounds = true;
    }

    /// <summary>
    /// Commits the custom rendering reference pointer into the Avalonia draw scene graph.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        if (RichTextDriver != null)
        {
            try 
            {
                RichTextDriver.Bounds = Bounds;
                // Setting Height during render changes layout and triggers a new measure pass. Any
                // exception from the driver is swallowed, and the draw still goes ahead.
                Height = RichTextDriver.MeasuredHeight + 20f;
            } catch { }

            // Wrap native driver inside the SceneGraph custom operation call
            context.Custom(RichTextDriver);
        }

// Schedule another render pass at background priority
Dispatcher.UIThread.InvokeAsync(InvalidateVisual, DispatcherPriority.Background);
}
}
