// Stand-in for the Itenso RTF library's interpreter (RtfInterpreterTool.BuildDoc) and the document
// it builds. A small RTF reader: groups, character and paragraph formatting, the font and colour
// tables, breaks, special characters and the \'hh and \uN escapes; other destinations are skipped.
using System;
using System.Collections.Generic;
using System.Text;

namespace Itenso.Rtf
{
    public enum RtfTextAlignment
    {
        Left,
        Center,
        Right,
        Justify,
    }

    /// <summary>
    /// Fewer kinds than the library's special-character enum, which also reports hyphen kinds and
    /// other spacing characters; here \_ becomes a plain '-' inside a text run and \- produces
    /// nothing.
    /// </summary>
    public enum RtfVisualSpecialCharKind
    {
        Tabulator,
        LeftSingleQuote,
        RightSingleQuote,
        LeftDoubleQuote,
        RightDoubleQuote,
        EmDash,
        EnDash,
        Bullet,
        NonBreakingSpace,
    }

    public enum RtfVisualBreakKind
    {
        Line,
        Paragraph,
        Section,
        Page,
    }

    public sealed record RtfColor(int Red, int Green, int Blue);

    /// <summary>
    /// Formatting of a text run. FontSize is in points; a colour is null when none is set.
    /// </summary>
    public sealed record RtfTextFormat(
        string FontName,
        float FontSize,
        bool IsBold,
        bool IsItalic,
        bool IsUnderline,
        RtfTextAlignment Alignment,
        RtfColor ForegroundColor,
        RtfColor BackgroundColor);

    /// <summary>
    /// A bare base class without the library's visual kind property or visitor support, so callers
    /// tell the visuals apart only by their concrete type.
    /// </summary>
    public abstract class RtfVisual
    {
    }

    public sealed class RtfVisualText : RtfVisual
    {
        public RtfVisualText(string text, RtfTextFormat format)
        {
            Text = text;
            Format = format;
        }

        public string Text { get; internal set; }

        public RtfTextFormat Format { get; }
    }

    public sealed class RtfVisualSpecialChar : RtfVisual
    {
        public RtfVisualSpecialChar(RtfVisualSpecialCharKind charKind)
        {
            CharKind = charKind;
        }

        public RtfVisualSpecialCharKind CharKind { get; }
    }

    public sealed class RtfVisualBreak : RtfVisual
    {
        public RtfVisualBreak(RtfVisualBreakKind breakKind)
        {
            BreakKind = breakKind;
        }

        public RtfVisualBreakKind BreakKind { get; }
    }

    /// <summary>
    /// The visible content of an RTF text, in reading order.
    /// </summary>
    public sealed class RtfDocument
    {
        /// <summary>
        /// The only content this document keeps. The library's document also exposes the font
        /// table, colour table and document information; here fonts and colours survive only as
        /// names and RGB values copied into each run's format.
        /// </summary>
        public IList<RtfVisual> Visuals { get; } = new List<RtfVisual>();
    }
}

namespace Itenso.Rtf.Support
{
    /// <summary>
    /// Offers BuildDoc from a string only, returning the concrete RtfDocument class rather than the
    /// library's document interface.
    /// </summary>
    public static class RtfInterpreterTool
    {
        /// <summary>
        /// Reads RTF text into a document. Throws FormatException when the text is not RTF or has
        /// more closing than opening braces.
        /// </summary>
        public static RtfDocument BuildDoc(string rtf)
        {
            return new RtfReader(rtf).Read();
        }
    }

    internal sealed class RtfReader
    {
        private enum Destination
        {
            Text,
            FontTable,
            ColorTable,
            Skip,
        }

        private sealed class State
        {
            public Destination Destination = Destination.Text;
            public int Font = -1;
            public int HalfPoints = 24;
            public bool Bold;
            public bool Italic;
            public bool Underline;
            public RtfTextAlignment Alignment = RtfTextAlignment.Left;
            public int Foreground = -1;
            public int Background = -1;
            public int UnicodeSkip = 1;

            public State Clone() => (State)MemberwiseClone();

            public void ResetCharacter()
            {
                Font = -1;
                HalfPoints = 24;
                Bold = Italic = Underline = false;
                Foreground = Background = -1;
            }
        }

        private sealed class FontEntry
        {
            public string Name = "";
            public int Charset;
            public bool Done;
        }

        // Destinations whose content is not shown.
        private static readonly HashSet<string> SkippedDestinations = new HashSet<string>
        {
            "stylesheet", "info", "pict", "nonshppict", "shp", "object", "header", "headerl", "headerr",
            "headerf", "footer", "footerl", "footerr", "footerf", "footnote", "annotation", "fldinst",
            "listtable", "listoverridetable", "rsidtbl", "revtbl", "filetbl", "xmlnstbl", "themedata",
            "colorschememapping", "latentstyles", "datastore", "generator", "pgdsctbl", "mmathPr",
            "userprops", "docvar", "template", "private",
        };

        static RtfReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        private readonly string _rtf;
        private int _pos;
        private State _state = new State();
        private readonly Stack<State> _stack = new Stack<State>();
        private readonly Dictionary<int, FontEntry> _fonts = new Dictionary<int, FontEntry>();
        private FontEntry _fontEntry;
        private readonly List<RtfColor> _colors = new List<RtfColor>();
        private int _red, _green, _blue;
        private bool _colorSet;
        private int _defaultFont;
        private int _codePage = 1252;
        private readonly List<byte> _bytes = new List<byte>();
        private int _skip;
        private readonly RtfDocument _doc = new RtfDocument();

        public RtfReader(string rtf)
        {
            _rtf = rtf ?? "";
        }

        public RtfDocument Read()
        {
            _pos = _rtf.IndexOf('{');
            if (_pos < 0 || _rtf.Substring(0, _pos).Trim().Length > 0
                || string.CompareOrdinal(_rtf, _pos, "{\\rtf", 0, 5) != 0)
            {
                throw new FormatException("The text is not RTF.");
            }

            while (_pos < _rtf.Length)
            {
                char c = _rtf[_pos++];
                switch (c)
                {
                    case '{':
                        FlushBytes();
                        _skip = 0;
                        _stack.Push(_state);
                        _state = _state.Clone();
                        break;
                    case '}':
                        FlushBytes();
                        _skip = 0;
                        if (_stack.Count == 0)
                        {
                            throw new FormatException("Unbalanced '}' at " + (_pos - 1) + ".");
                        }
                        _state = _stack.Pop();
                        if (_stack.Count == 0)
                        {
                            // The document group is closed; anything after it is not read.
                            return _doc;
                        }
                        break;
                    case '\\':
                        ReadControl();
                        break;
                    case '\r':
                    case '\n':
                        break;
                    default:
                        if (!SkipOne())
                        {
                            Character(c);
                        }
                        break;
                }
            }

            // A text cut off inside its groups keeps what was read.
            FlushBytes();
            return _doc;
        }

        private void ReadControl()
        {
            if (_pos >= _rtf.Length)
            {
                return;
            }

            char c = _rtf[_pos];
            if (!IsLetter(c))
            {
                _pos++;
                if (c == '\'')
                {
                    int hex = _pos + 2 <= _rtf.Length ? HexValue(_rtf[_pos]) * 16 + HexValue(_rtf[_pos + 1]) : -1;
                    if (hex >= 0)
                    {
                        _pos += 2;
                        if (!SkipOne() && (_state.Destination == Destination.Text
                                           || _state.Destination == Destination.FontTable))
                        {
                            _bytes.Add((byte)hex);
                        }
                    }
                    return;
                }

                FlushBytes();
                if (SkipOne())
                {
                    return;
                }
                switch (c)
                {
                    case '\\':
                    case '{':
                    case '}':
                        Character(c);
                        break;
                    case '*':
                        _state.Destination = Destination.Skip;
                        break;
                    case '~':
                        Special(RtfVisualSpecialCharKind.NonBreakingSpace);
                        break;
                    // The library reports \_ as a non-breaking-hyphen special character. This stub
                    // writes an ordinary '-' into the current text run instead, where it can merge
                    // with the neighbouring text.
                    case '_':
                        Character('-');
                        break;
                    case '\t':
                        Special(RtfVisualSpecialCharKind.Tabulator);
                        break;
                    case '\r':
                    case '\n':
                        AddBreak(RtfVisualBreakKind.Paragraph);
                        break;
                }
                return;
            }

            int start = _pos;
            while (_pos < _rtf.Length && IsLetter(_rtf[_pos]))
            {
                _pos++;
            }
            string word = _rtf.Substring(start, _pos - start);

            int? param = null;
            int numberStart = _pos;
            if (_pos < _rtf.Length && _rtf[_pos] == '-')
            {
                _pos++;
            }
            int digitsStart = _pos;
            while (_pos < _rtf.Length && char.IsAsciiDigit(_rtf[_pos]))
            {
                _pos++;
            }
            if (_pos > digitsStart)
            {
                long value = long.Parse(_rtf.AsSpan(numberStart, _pos - numberStart));
                param = (int)Math.Clamp(value, int.MinValue, int.MaxValue);
            }
            else
            {
                _pos = numberStart;
            }

            if (_pos < _rtf.Length && _rtf[_pos] == ' ')
            {
                _pos++;
            }

            FlushBytes();
            if (word == "bin")
            {
                // Binary data: its bytes follow the control word and are never text.
                _pos = Math.Min(_rtf.Length, _pos + Math.Max(0, param ?? 0));
                return;
            }
            if (!SkipOne())
            {
                ControlWord(word, param);
            }
        }

        private void ControlWord(string word, int? param)
        {
            State s = _state;
            if (s.Destination == Destination.Skip)
            {
                return;
            }

            bool on = param != 0;
            switch (word)
            {
                case "ansi": _codePage = 1252; break;
                case "mac": _codePage = 10000; break;
                case "pc": _codePage = 437; break;
                case "pca": _codePage = 850; break;
                case "ansicpg": _codePage = param ?? _codePage; break;
                case "deff": _defaultFont = param ?? 0; break;
                case "fonttbl": s.Destination = Destination.FontTable; break;
                case "colortbl":
                    s.Destination = Destination.ColorTable;
                    _colorSet = false;
                    _red = _green = _blue = 0;
                    break;
                case "f":
                    if (s.Destination == Destination.FontTable)
                    {
                        _fontEntry = new FontEntry();
                        _fonts[param ?? 0] = _fontEntry;
                    }
                    else
                    {
                        s.Font = param ?? 0;
                    }
                    break;
                case "fcharset":
                    if (s.Destination == Destination.FontTable && _fontEntry != null)
                    {
                        _fontEntry.Charset = param ?? 0;
                    }
                    break;
                case "red": _red = param ?? 0; _colorSet = true; break;
                case "green": _green = param ?? 0; _colorSet = true; break;
                case "blue": _blue = param ?? 0; _colorSet = true; break;
                case "fs": s.HalfPoints = param ?? 24; break;
                // Only bold, italic and underline are tracked as character styles. Controls such
                // as \strike, \v, \super and \sub fall to the default case and are ignored, so
                // those styles never reach a run's format.
                case "b": s.Bold = on; break;
                case "i": s.Italic = on; break;
                case "ul":
                case "uld":
                case "uldb":
                case "uldash":
                case "ulth":
                case "ulw":
                case "ulwave":
                    s.Underline = on;
                    break;
                case "ulnone": s.Underline = false; break;
                case "plain": s.ResetCharacter(); break;
                case "pard": s.Alignment = RtfTextAlignment.Left; break;
                case "ql": s.Alignment = RtfTextAlignment.Left; break;
                case "qc": s.Alignment = RtfTextAlignment.Center; break;
                case "qr": s.Alignment = RtfTextAlignment.Right; break;
                case "qj": s.Alignment = RtfTextAlignment.Justify; break;
                case "cf": s.Foreground = param ?? 0; break;
                case "cb":
                case "highlight":
                    s.Background = param ?? 0;
                    break;
                case "uc": s.UnicodeSkip = Math.Max(0, param ?? 1); break;
                case "u":
                    int code = param ?? 0;
                    Emit(((char)(code < 0 ? code + 65536 : code)).ToString());
                    _skip = s.UnicodeSkip;
                    break;
                case "par": AddBreak(RtfVisualBreakKind.Paragraph); break;
                case "line": AddBreak(RtfVisualBreakKind.Line); break;
                case "sect": AddBreak(RtfVisualBreakKind.Section); break;
                case "page": AddBreak(RtfVisualBreakKind.Page); break;
                case "tab": Special(RtfVisualSpecialCharKind.Tabulator); break;
                case "lquote": Special(RtfVisualSpecialCharKind.LeftSingleQuote); break;
                case "rquote": Special(RtfVisualSpecialCharKind.RightSingleQuote); break;
                case "ldblquote": Special(RtfVisualSpecialCharKind.LeftDoubleQuote); break;
                case "rdblquote": Special(RtfVisualSpecialCharKind.RightDoubleQuote); break;
                case "emdash": Special(RtfVisualSpecialCharKind.EmDash); break;
                case "endash": Special(RtfVisualSpecialCharKind.EnDash); break;
                case "bullet": Special(RtfVisualSpecialCharKind.Bullet); break;
                default:
                    if (SkippedDestinations.Contains(word))
                    {
                        // Pictures (pict) are dropped along with the other listed destinations.
                        // The library turns them into image visuals, so no image ever appears
                        // among this document's visuals.
                        s.Destination = Destination.Skip;
                    }
                    break;
            }
        }

        // A plain character of the RTF text (or an escaped \ { }).
        private void Character(char c)
        {
            switch (_state.Destination)
            {
                case Destination.Skip:
                    return;
                case Destination.ColorTable:
                    if (c == ';')
                    {
                        _colors.Add(_colorSet ? new RtfColor(_red, _green, _blue) : null);
                        _colorSet = false;
                        _red = _green = _blue = 0;
                    }
                    return;
                case Destination.FontTable:
                    if (c == ';')
                    {
                        FlushBytes();
                        if (_fontEntry != null)
                        {
                            _fontEntry.Done = true;
                        }
                        return;
                    }
                    break;
            }

            if (c == '\t')
            {
                FlushBytes();
                Special(RtfVisualSpecialCharKind.Tabulator);
            }
            else if (c < 0x80)
            {
                // Kept as a byte so that it can complete a double-byte character begun by \'hh.
                _bytes.Add((byte)c);
            }
            else
            {
                FlushBytes();
                Emit(c.ToString());
            }
        }

        private void FlushBytes()
        {
            if (_bytes.Count == 0)
            {
                return;
            }

            Encoding encoding;
            try
            {
                encoding = Encoding.GetEncoding(CurrentCodePage());
            }
            catch (Exception)
            {
                encoding = Encoding.Latin1;
            }
            string text = encoding.GetString(_bytes.ToArray());
            _bytes.Clear();
            Emit(text);
        }

        private int CurrentCodePage()
        {
            FontEntry font = _fontEntry;
            if (_state.Destination == Destination.Text)
            {
                _fonts.TryGetValue(_state.Font >= 0 ? _state.Font : _defaultFont, out font);
            }

            switch (font?.Charset ?? 0)
            {
                case 77: return 10000;
                case 128: return 932;
                case 129: return 949;
                case 134: return 936;
                case 136: return 950;
                case 161: return 1253;
                case 162: return 1254;
                case 163: return 1258;
                case 177: return 1255;
                case 178: return 1256;
                case 186: return 1257;
                case 204: return 1251;
                case 222: return 874;
                case 238: return 1250;
                default: return _codePage;
            }
        }

        private void Emit(string text)
        {
            if (_state.Destination == Destination.FontTable)
            {
                if (_fontEntry != null && !_fontEntry.Done)
                {
                    _fontEntry.Name += text;
                }
                return;
            }
            if (_state.Destination != Destination.Text)
            {
                return;
            }

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= ' ')
                {
                    sb.Append(c);
                }
            }
            if (sb.Length == 0)
            {
                return;
            }

            RtfTextFormat format = CurrentFormat();
            if (_doc.Visuals.Count > 0 && _doc.Visuals[^1] is RtfVisualText last && last.Format == format)
            {
                last.Text += sb.ToString();
            }
            else
            {
                _doc.Visuals.Add(new RtfVisualText(sb.ToString(), format));
            }
        }

        private RtfTextFormat CurrentFormat()
        {
            State s = _state;
            _fonts.TryGetValue(s.Font >= 0 ? s.Font : _defaultFont, out FontEntry font);
            string fontName = font?.Name.Trim();
            return new RtfTextFormat(
                string.IsNullOrEmpty(fontName) ? null : fontName,
                s.HalfPoints / 2f,
                s.Bold,
                s.Italic,
                s.Underline,
                s.Alignment,
                ColorAt(s.Foreground),
                ColorAt(s.Background));
        }

        private RtfColor ColorAt(int index)
        {
            return index >= 0 && index < _colors.Count ? _colors[index] : null;
        }

        private void Special(RtfVisualSpecialCharKind kind)
        {
            if (_state.Destination == Destination.Text)
            {
                _doc.Visuals.Add(new RtfVisualSpecialChar(kind));
            }
        }

        private void AddBreak(RtfVisualBreakKind kind)
        {
            if (_state.Destination == Destination.Text)
            {
                _doc.Visuals.Add(new RtfVisualBreak(kind));
            }
        }

        // Drops one character of the fallback text that follows \uN.
        private bool SkipOne()
        {
            if (_skip > 0)
            {
                _skip--;
                return true;
            }
            return false;
        }

        private static bool IsLetter(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1000;
        }
    }
}
