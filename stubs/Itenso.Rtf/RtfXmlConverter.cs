// Stand-in for the Itenso RTF library's XML converter (RtfXmlConverter): writes a document read by
// RtfInterpreterTool as an rtfVisuals element with one child per text run, special character or break.
using System;
using System.Globalization;
using System.Xml;

namespace Itenso.Rtf.Converter.Xml
{
    public sealed class RtfXmlConverter
    {
        private readonly RtfDocument _document;
        private readonly XmlWriter _writer;

        public RtfXmlConverter(RtfDocument document, XmlWriter writer)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(writer);
            _document = document;
            _writer = writer;
        }

        public void Convert()
        {
            _writer.WriteStartDocument();
            _writer.WriteStartElement("rtfVisuals");
            foreach (RtfVisual visual in _document.Visuals)
            {
                switch (visual)
                {
                    case RtfVisualText text:
                        WriteText(text);
                        break;
                    case RtfVisualSpecialChar special:
                        _writer.WriteStartElement("rtfVisualSpecialChar");
                        _writer.WriteElementString("charKind", special.CharKind.ToString());
                        _writer.WriteEndElement();
                        break;
                    case RtfVisualBreak lineBreak:
                        _writer.WriteStartElement("rtfVisualBreak");
                        _writer.WriteElementString("breakKind", lineBreak.BreakKind.ToString());
                        _writer.WriteEndElement();
                        break;
                }
            }
            _writer.WriteEndElement();
            _writer.WriteEndDocument();
        }

        private void WriteText(RtfVisualText text)
        {
            RtfTextFormat format = text.Format;
            _writer.WriteStartElement("rtfVisualText");

            // xml:space keeps a run of spaces alone from being dropped when the XML is loaded again.
            _writer.WriteStartElement("text");
            _writer.WriteAttributeString("xml", "space", null, "preserve");
            _writer.WriteString(text.Text);
            _writer.WriteEndElement();

            _writer.WriteStartElement("format");
            _writer.WriteElementString("fontSize", format.FontSize.ToString(CultureInfo.InvariantCulture));
            _writer.WriteElementString("isBold", format.IsBold.ToString());
            _writer.WriteElementString("isItalic", format.IsItalic.ToString());
            _writer.WriteElementString("isUnderline", format.IsUnderline.ToString());
            _writer.WriteElementString("alignment", format.Alignment.ToString());
            WriteColor("foregroundColor", format.ForegroundColor);
            WriteColor("backgroundColor", format.BackgroundColor);
            _writer.WriteEndElement();

            if (format.FontName != null)
            {
                _writer.WriteStartElement("font");
                _writer.WriteElementString("name", format.FontName);
                _writer.WriteEndElement();
            }

            _writer.WriteEndElement();
        }

        private void WriteColor(string name, RtfColor color)
        {
            if (color == null)
            {
                return;
            }
            _writer.WriteStartElement(name);
            _writer.WriteElementString("red", color.Red.ToString(CultureInfo.InvariantCulture));
            _writer.WriteElementString("green", color.Green.ToString(CultureInfo.InvariantCulture));
            _writer.WriteElementString("blue", color.Blue.ToString(CultureInfo.InvariantCulture));
            _writer.WriteEndElement();
        }
    }
}
