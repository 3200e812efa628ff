/*
 * Draws rich text described in XML onto a Skia canvas as an Avalonia custom draw operation. Each
 * Render leases the Skia canvas, clears it to a dark colour and re-runs Parse. Parse resets the
 * shared text block to the current Bounds, direction and alignment and rebuilds it from the XML,
 * and Render then paints the block inset by 10 pixels. DoParseXml walks the children of the first
 * rtfVisuals element in document order, turning text runs, a few special characters and paragraph
 * breaks into styled text. MeasuredHeight reports the height from the last parse.
 */
using System.Drawing;
using System.Xml;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Topten.RichTextKit;
using RichTextKit = Topten.RichTextKit;
using SkiaSharp;

namespace elvezo.Services;

public class RichTextDriver : ICustomDrawOperation
{
    /// <summary>
    /// Direction and alignment are applied to the text block on every Parse, so a change takes
    /// effect at the next render.
    /// </summary>
    public RichTextKit.TextDirection BaseDirection;
    public RichTextKit.TextAlignment TextAlignment;
    
    float _measuredHeight = 0;

    // The text colour on the dark background the driver clears to.
    static readonly SKColor TextColor = new SKColor((uint)(System.Drawing.Color.FromArgb(175, 255, 255, 255)).ToArgb());

    /// <summary>
    /// Set once by the constructor and parsed again on every Parse call.
    /// </summary>
    private string _xml = string.Empty;
    
    /// <summary>
    /// Scale multiplies only the default style's size of 18, which is used for special characters
    /// and breaks. Text runs take their size from their own format node.
    /// </summary>
    public float Scale = 1;
    
    /// <summary>
    /// One text block is reused. Parse clears it before rebuilding, so runs from an earlier parse
    /// do not pile up.
    /// </summary>
    RichTextKit.TextBlock _textBlock = new RichTextKit.TextBlock();

    public RichTextDriver(string xml, Avalonia.Rect bounds)
    {
        _xml = xml;
        Bounds = bounds;
    }

    public void Parse() 
    {
        float? cMaxHeight = (float)Bounds.Height - 20;
        // The 20-pixel reduction leaves a 10-pixel margin on each side, matching the 10,10 paint
        // offset in Render. For bounds 400 wide, text wraps at 380.
        float? cMaxWidth = (float)Bounds.Width - 20;
        
        _textBlock.Clear();
        _textBlock.MaxWidth = cMaxWidth;
        // No height limit is set, so MeasuredHeight covers the full text even when it is taller
        // than Bounds.
        _textBlock.MaxHeight = null;
        _textBlock.BaseDirection = BaseDirection;
        _textBlock.Alignment = TextAlignment;
        
        DoParseXml(_xml);
        
        // Stays 0 until the first Parse.
        _measuredHeight = _textBlock.MeasuredHeight;
    }

    public Avalonia.Rect Bounds { get; set; }

    public float MeasuredHeight => _measuredHeight;

    public void Dispose()
    {
        
    }

    public bool Equals(ICustomDrawOperation? other)
    {
        // Always false, so no two draw operations compare equal.
        return false;
    }

    public bool HitTest(Avalonia.Point p) => false;


    public void Render(Avalonia.Media.ImmediateDrawingContext context)
    {
        var leaseFeature = context.PlatformImpl.GetFeature<Avalonia.Skia.ISkiaSharpApiLeaseFeature>();
        // Without the Skia lease feature nothing is drawn.
        if (leaseFeature == null)
        {
            return;
        }
        using var lease = leaseFeature.Lease();
        var canvas = lease.SkCanvas;
        if (canvas != null) 
        {
            // Save and Restore bracket the clear and the paint, so canvas state changed while
            // painting is restored before the lease is released.
            canvas.Save();
            canvas.Clear(new SKColor((uint)(System.Drawing.Color.FromArgb(255, 27, 29, 35)).ToArgb()));

            // Parsing runs on every render, so malformed XML makes LoadXml throw out of Render
            // each time.
            Parse();
            
            _textBlock.Paint(canvas, new SKPoint(10, 10));
            canvas.Restore();
        }
    }
    
    void DoParseXml(string xml)
    {
        XmlDocument xmdDocData = new XmlDocument();
        xmdDocData.LoadXml(xml);

        // Only the first rtfVisuals element is used, and only its direct children are visited. If
        // there is no such element, the text block stays empty.
        XmlNodeList visualNode = xmdDocData.GetElementsByTagName("rtfVisuals");
        
        if (visualNode.Count == 0) 
        {
            return;
        }
        
        XmlNode? xRoot = visualNode.Item(0)?.FirstChild;
        string fontFamily = "Segoe UI";
        if (Utils.IsMacOS()) 
        {
            fontFamily = "Helvetica Neue";
        }
        
        var _defaultStyle = new Style() 
        { 
            FontFamily = fontFamily, 
            FontSize = 18 * Scale, 
            LineHeight = 1.0f,
            TextColor = TextColor,
        };
        
        while (xRoot != null)
        {
            if (xRoot.Name == "rtfVisualText") 
            {
                string strText = "";
                // Each text run starts from the shared colour alone; family, size and weight come
                // only from its format and font nodes.
                var style = new Style() { TextColor = TextColor };

                var txtNode = xRoot.SelectSingleNode(".//text");
                // A run without a text node is skipped entirely, format included.
                if (txtNode != null)
                {
                    strText += txtNode.InnerText;

                    var fmtNode = xRoot.SelectSingleNode(".//format");
                    if (fmtNode != null)
                    {
                        var fontSize = (fmtNode.SelectSingleNode(".//fontSize")?.InnerText)!;
                        // Stored sizes are reduced by 4 and not scaled, so a fontSize of 16 gives
                        // 12. A format node without a parsable fontSize makes float.Parse throw,
                        // which ends the parse and the render.
                        style.FontSize = float.Parse(fontSize) - 4;
                        
                        var bkgKolorNode = fmtNode.SelectSingleNode(".//backgroundColor");
                        if (bkgKolorNode != null)
                        {
                            var rBkg = (bkgKolorNode.SelectSingleNode(".//red")?.InnerText)!;
                            var gBkg = (bkgKolorNode.SelectSingleNode(".//green")?.InnerText)!;
                            var bBkg = (bkgKolorNode.SelectSingleNode(".//blue")?.InnerText)!;
                        }

                        var fgKolorNode = fmtNode.SelectSingleNode(".//foregroundColor");
                        if (fgKolorNode != null)
                        {
                            var rFg = (fgKolorNode.SelectSingleNode(".//red")?.InnerText)!;
                            var gFg = (fgKolorNode.SelectSingleNode(".//green")?.InnerText)!;
                            var bFg = (fgKolorNode.SelectSingleNode(".//blue")?.InnerText)!;
                            
                            // Text with a foreground colour is drawn white at alpha 175, as plain text is. The
                            // stored values are still parsed, so a value outside 0 to 255 throws.
                            style.TextColor = new SKColor(byte.Parse(rFg), byte.Parse(gFg), byte.Parse(bFg), 255);
                            style.TextColor = TextColor;
                        }

                        var alignment = (fmtNode.SelectSingleNode(".//alignment")?.InnerText)!;

                        var isBold = (fmtNode.SelectSingleNode(".//isBold")?.InnerText)!;
                        // Only the exact string True turns on bold, italic or underline, so true
                        // or 1 leaves them off.
                        if (isBold == "True") 
                        {
                            style.FontWeight = 700;
                        }
                        
                        var isItalic = (fmtNode.SelectSingleNode(".//isItalic")?.InnerText)!;
                        if (isItalic == "True") 
                        {
                            style.FontItalic = true;
                        }

                        var isUnderline = (fmtNode.SelectSingleNode(".//isUnderline")?.InnerText)!;
                        if (isUnderline == "True") 
                        {
                            style.Underline = UnderlineStyle.Solid;
                        }
                    }
                    
                    var fontNode = xRoot.SelectSingleNode(".//font");
                    if (fontNode != null) 
                    {
                        var fName = (fontNode.SelectSingleNode(".//name")?.InnerText)!;
                        
                        style.FontFamily = fName;
                    }

                    _textBlock.AddText(strText, style);
                }
            } 
            else if (xRoot.Name == "rtfVisualSpecialChar") 
            {
                var charNode = xRoot.SelectSingleNode(".//charKind");
                if (charNode != null)
                {
                    // Curly double quotes become a straight double quote and a tab becomes four
                    // spaces, all in the default style. Any other charKind adds nothing.
                    if (charNode.InnerText == "LeftDoubleQuote" || charNode.InnerText == "RightDoubleQuote")
                    {
                        _textBlock.AddText("\"", _defaultStyle);
                    } 
                    else if (charNode.InnerText == "RightSingleQuote")
                    {
                        _textBlock.AddText("\'", _defaultStyle);
                    }
                    else if (charNode.InnerText == "Tabulator")
                    {
                        _textBlock.AddText("    ", _defaultStyle);
                    }
                }
            }
            else if (xRoot.Name == "rtfVisualBreak") 
            {
                var breakNode = xRoot.SelectSingleNode(".//breakKind");
                // Only paragraph breaks become newlines; other break kinds are dropped.
                if (breakNode != null && breakNode.InnerText == "Paragraph")
                {
                    _textBlock.AddText("\n", _defaultStyle);
                }
            }
            xRoot = xRoot.NextSibling;
        }
    }
}
