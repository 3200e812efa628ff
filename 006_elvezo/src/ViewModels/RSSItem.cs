/*
 * Holds one feed entry for display and turns its read state and its title prefix into the visual
 * properties a view binds to, each raising a ReactiveUI change notification. Setting isRead,
 * including from the constructor, updates the background brush, item opacity, title opacity and
 * title font style together. Reading rssItemIcon picks an icon from the title text. For a set of
 * short tag prefixes it also strips the prefix from title, raises opacity to full and caches the
 * chosen icon, so later reads keep returning it.
 */
using System;
using System.IO;
using Avalonia.Media;
using elvezo.Helper;
using ReactiveUI;

namespace elvezo.ViewModels;

public class RSSItem : ReactiveObject
{
    private int _index;
    private string _ID;
    private string _title;
    /// <summary>
    /// Starts as an empty string rather than null, because rssItemIcon calls ToLower on it.
    /// </summary>
    private string _originalTitle = "";
    private string _desc;
    private string _link;
    private bool _isRead;
    /// <summary>
    /// Starting values match what the isRead setter uses for an unread item: title 0.5, item 0.65.
    /// Opacity 0.7 is the level used until a tag prefix is found.
    /// </summary>
    private float _titleopacity = 0.5f;
    private float _opacity = 0.7f;
    private float _rssItemOpacity = 0.65f;
    private IBrush _RssItemBackground;
    private FontStyle _rssItemTitleFontStyle;
    /// <summary>
    /// Cache filled by TagIcon. It is used only while title still equals _taggedTitle.
    /// </summary>
    private string _taggedIcon;
    private string _taggedTitle;

    public RSSItem(int p_nIdx, string p_strID, string p_strOriginalTitle, string p_strTitle, string p_strDesc,
        bool p_bIsRead, string p_strLink)
    {
        index = p_nIdx;
        ID = p_strID;
        title = p_strTitle;
        originalTitle = p_strOriginalTitle;
        desc = p_strDesc;
        // The isRead setter also sets the brush, opacities and font style, so the branch below
        // only sets the brush again by the same rule.
        isRead = p_bIsRead;
        link = p_strLink;
        if (!isRead)
            RssItemBackground = new SolidColorBrush(Colors.Transparent);
        else
            RssItemBackground = new SolidColorBrush(new Color(255, 15, 19, 22));
    }

    public int index
    {
        get => _index;
        set => this.RaiseAndSetIfChanged(ref _index, value);
    }

    public string ID
    {
        get => _ID;
        set => this.RaiseAndSetIfChanged(ref _ID, value);
    }

    public string title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string originalTitle
    {
        get => _originalTitle;
        set => this.RaiseAndSetIfChanged(ref _originalTitle, value);
    }


    public string desc
    {
        get => _desc;
        set => this.RaiseAndSetIfChanged(ref _desc, value);
    }

    public string link
    {
        get => _link;
        set => this.RaiseAndSetIfChanged(ref _link, value);
    }

    public bool isRead
    {
        get => _isRead;
        set
        {
            this.RaiseAndSetIfChanged(ref _isRead, value);
            // Unread items get a transparent background, 0.65 item opacity, upright title and 0.5
            // title opacity. Read items get a dark solid background, 0.45, italic and 0.2, so read
            // entries appear dimmer.
            if (value == false)
            {
                RssItemBackground = new SolidColorBrush(Colors.Transparent);
                rssItemOpacity = 0.65f;
                rssItemTitleFontStyle = FontStyle.Normal;
                titleopacity = 0.5f;
            }
            else
            {
                RssItemBackground = new SolidColorBrush(new Color(255, 15, 19, 22));
                rssItemOpacity = 0.45f;
                rssItemTitleFontStyle = FontStyle.Italic;
                titleopacity = 0.2f;
            }
        }
    }

    public float titleopacity
    {
        get => _titleopacity;
        set => this.RaiseAndSetIfChanged(ref _titleopacity, value);
    }

    public IBrush RssItemBackground
    {
        get => _RssItemBackground;
        set => this.RaiseAndSetIfChanged(ref _RssItemBackground, value);
    }

    public float opacity
    {
        get => _opacity;
        set => this.RaiseAndSetIfChanged(ref _opacity, value);
    }

    /// <summary>
    /// Expects title and originalTitle to be non-null, since ToLower is called on both. Checks run
    /// in a fixed order and the first match wins, so an earlier prefix shadows any later one.
    /// </summary>
    public string rssItemIcon
    {
        get
        {
            // Once a prefix has been stripped, the shortened title no longer carries it. Without
            // this cache a second read would fall through to the default icon.
            if (_taggedIcon != null && title == _taggedTitle) return _taggedIcon;
            // This check uses originalTitle, not title, and looks anywhere in the text, not only
            // at the start.
            if (originalTitle.ToLower().Contains("update:")) return "/Assets/bhIcon.ico";
            if (title.ToLower().StartsWith("spotlight") || title.ToLower().StartsWith("feature"))
                return "/Assets/RSS/BHSpotlight.svg";
            if (title.ToLower().StartsWith("critical:")) return "/Assets/RSS/BHCritical.svg";
            // "tip" matches any title starting with those three letters, "tips" included.
            if (title.ToLower().StartsWith("protip") || title.ToLower().StartsWith("tip"))
                return "/Assets/RSS/BHTip.svg";

            var appCpmIconsPath = Utils.GetAppCPMIconsPath();
            if (title.ToLower().StartsWith("free:"))
            {
                // Substring removes exactly the prefix's length, so the text after the colon keeps
                // its leading space. For example, "FREE: Drum loops" becomes " Drum loops".
                // Assigning title raises a change notification, so the bound title updates during
                // this read.
                title = title.Substring(5);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "FREE.png"));
            }

            if (title.ToLower().StartsWith("si:"))
            {
                title = title.Substring(3);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "SI.png"));
            }

            if (title.ToLower().StartsWith("pole:"))
            {
                title = title.Substring(5);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "POLE.png"));
            }

            if (title.ToLower().StartsWith("swap:"))
            {
                title = title.Substring(5);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "SWAP.png"));
            }

            if (title.ToLower().StartsWith("pse:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "PSE.png"));
            }

            if (title.ToLower().StartsWith("lotg:"))
            {
                title = title.Substring(5);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "LOTG.png"));
            }


            if (title.ToLower().StartsWith("ats:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "ATS.png"));
            }

            if (title.ToLower().StartsWith("zap:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "ZAP.png"));
            }

            if (title.ToLower().StartsWith("abs:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "ABS.png"));
            }

            if (title.ToLower().StartsWith("ssks:"))
            {
                title = title.Substring(5);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "SSKS.png"));
            }

            if (title.ToLower().StartsWith("aha:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "AHA.png"));
            }

            if (title.ToLower().StartsWith("dda:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "DDA.png"));
            }

            if (title.ToLower().StartsWith("bbc:"))
            {
                title = title.Substring(4);
                opacity = 1.0f;
                return TagIcon(Path.Combine(appCpmIconsPath, "BBC.png"));
            }

            // Fallback icon for any title with no recognised prefix. It is not cached, and opacity
            // is left unchanged.
            return "/Assets/RSS/BHCompanyIcon.png";
        }
    }

    /// <summary>
    /// Records the already-stripped title with the icon, so the cache check at the top of
    /// rssItemIcon matches on the next read.
    /// </summary>
    private string TagIcon(string icon)
    {
        _taggedTitle = title;
        _taggedIcon = icon;
        return icon;
    }

    public float rssItemOpacity
    {
        get => _rssItemOpacity;
        set => this.RaiseAndSetIfChanged(ref _rssItemOpacity, value);
    }

    public FontStyle rssItemTitleFontStyle
    {
        get => _rssItemTitleFontStyle;
        set => this.RaiseAndSetIfChanged(ref _rssItemTitleFontStyle, value);
    }
}
