/*
 * Holds one RSS feed entry for display and derives its look from its read state and its title
 * tags. Setting isRead switches the background brush, row opacity, title font style and title
 * opacity together, and the constructor applies this through the property. Reading rssItemIcon
 * picks an icon from markers in the titles. For a fixed set of tag prefixes it strips the tag from
 * title, raises opacity to full and caches the icon path, so reading that getter changes state and
 * raises change notifications.
 */
using ReactiveUI;

using Avalonia.Media;
using System;
using elvezo.Helper;
using System.Linq;
using System.IO;
using elvezo.Services;
using Avalonia;
using Avalonia.Controls;
using System.Reactive.Concurrency;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Newtonsoft.Json;
using elvezo.Theme;

namespace elvezo.ViewModels
{
    public class RSSItem : ReactiveObject
    {
        private int _index;
        private string _ID;
        private string _title;
        /// <summary>
        /// Defaults to empty, but the constructor overwrites it with whatever value is passed.
        /// </summary>
        private string _originalTitle = "";
        private string _desc;
        private string _link;
        private bool _isRead;
        /// <summary>
        /// Starts at 0.5, the same unread value that the isRead setter uses.
        /// </summary>
        private float _titleopacity = 0.5f;
        private IBrush _RssItemBackground;
        private FontStyle _rssItemTitleFontStyle;
        /// <summary>
        /// Used as-is for untagged items; the icon getter raises it to 1.0 when it strips a tag.
        /// </summary>
        private float _opacity = 0.7f;
        /// <summary>
        /// Starts at 0.65, the same unread value that the isRead setter uses.
        /// </summary>
        private float _rssItemOpacity = 0.65f;
        /// <summary>
        /// Caches tagged icons only; while it is null, the getter recomputes the icon on every
        /// read.
        /// </summary>
        private string _rssItemIcon;


        public RSSItem(int p_nIdx, string p_strID, string p_strOriginalTitle, string p_strTitle, string p_strDesc, bool p_bIsRead, string p_strLink)
        {
            this.index = p_nIdx;
            this.ID = p_strID;
            this.title = p_strTitle;
            this.originalTitle = p_strOriginalTitle;
            this.desc = p_strDesc;
            // This assignment runs the setter's styling body even though false equals the default,
            // because RaiseAndSetIfChanged only decides whether a change notification is raised.
            this.isRead = p_bIsRead;
            this.link = p_strLink;

            if(this.isRead == false)
            {
                RssItemBackground = new SolidColorBrush(Colors.Transparent, 1);
            }
            else{
                RssItemBackground = new SolidColorBrush(Color.FromArgb(255, 15, 19, 22), 1);
            }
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
            set => this.RaiseAndSetIfChanged(ref _originalTitle , value);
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
                // The styling below runs on every assignment, changed or not, and replaces the
                // brush each time.
                this.RaiseAndSetIfChanged(ref _isRead, value);
                if(value == false)
                {
                    RssItemBackground = new SolidColorBrush(Colors.Transparent, 1);
                    rssItemOpacity = 0.65f;
                    rssItemTitleFontStyle = FontStyle.Normal;
                    titleopacity = 0.5f;
                }
                else{
                    // Read items get an opaque dark background, 0.45 row opacity, an italic title
                    // and 0.2 title opacity; unread items revert to transparent, 0.65, normal and
                    // 0.5.
                    RssItemBackground = new SolidColorBrush(Color.FromArgb(255, 15, 19, 22), 1);
                    rssItemOpacity = 0.45f;
                    rssItemTitleFontStyle = FontStyle.Italic;
                    titleopacity = 0.2f;
                }
            }
        }

        public float titleopacity
        {
            get => _titleopacity;
            set =>  this.RaiseAndSetIfChanged(ref _titleopacity, value);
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
        /// Both originalTitle and title must be non-null before this is read, because the branch
        /// checks call ToLower on them.
        /// </summary>
        public string rssItemIcon
        {
            get
            {
                // Only tagged titles are cached. After the first read of "FREE: Pack", the title
                // is " Pack", and the cached path stops the tag checks from running again on the
                // shortened title.
                if(_rssItemIcon != null)
                {
                    return _rssItemIcon;
                }
                // The update check searches anywhere in originalTitle, not title, and it wins over
                // every title prefix. The prefix checks compare a lowercased title, so "Spotlight"
                // and "SPOTLIGHT" both match.
                if(originalTitle.ToLower().Contains("update:"))
                {
                    return "/Assets/bhIcon.ico";
                }
                else if(title.ToLower().StartsWith("spotlight") || title.ToLower().StartsWith("feature") )
                {
                    return "/Assets/RSS/BHSpotlight.svg";
                }
                else if(title.ToLower().StartsWith("critical:"))
                {
                    return "/Assets/RSS/BHCritical.svg";
                }
                else if(title.ToLower().StartsWith("protip") || title.ToLower().StartsWith("tip"))
                {
                    return "/Assets/RSS/BHTip.svg";
                }

                // Tagged icons are built from the application's icon folder, while the untagged
                // icons above come from bundled asset paths.
                string iconsPath = Utils.GetAppCPMIconsPath();
                if(title.ToLower().StartsWith("free:"))
                {
                    // Substring removes exactly the tag's length and keeps what follows, so "FREE:
                    // New pack" becomes " New pack" with its leading space. The title setter then
                    // raises a change for the view.
                    title = title.Substring(5);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "FREE.png");
                }
                else if(title.ToLower().StartsWith("si:"))
                {
                    // Only the first read removes a tag. A title such as "si:si:x" loses one
                    // "si:" and the icon is kept for later reads.
                    title = title.Substring(3);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "SI.png");
                }
                else if(title.ToLower().StartsWith("pole:"))
                {
                    title = title.Substring(5);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "POLE.png");
                }
                else if(title.ToLower().StartsWith("swap:"))
                {
                    title = title.Substring(5);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "SWAP.png");
                }
                else if(title.ToLower().StartsWith("pse:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "PSE.png");
                }
                else if(title.ToLower().StartsWith("lotg:"))
                {
                    title = title.Substring(5);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "LOTG.png");
                }
                else if(title.ToLower().StartsWith("ats:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "ATS.png");
                }
                else if(title.ToLower().StartsWith("zap:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "ZAP.png");
                }
                else if(title.ToLower().StartsWith("abs:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "ABS.png");
                }
                else if(title.ToLower().StartsWith("ssks:"))
                {
                    title = title.Substring(5);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "SSKS.png");
                }
                else if(title.ToLower().StartsWith("aha:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "AHA.png");
                }
                else if(title.ToLower().StartsWith("dda:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "DDA.png");
                }
                else if(title.ToLower().StartsWith("bbc:"))
                {
                    title = title.Substring(4);
                    opacity = 1.0f; 
                    return _rssItemIcon = Path.Combine(iconsPath, "BBC.png");
                }
                else{
                    // Untagged titles fall back to the general icon and keep the default opacity
                    // of 0.7; this result is not cached, so it is recomputed on each read.
                    return "/Assets/RSS/BHCompanyIcon.png";
                }
            }
        }

        /// <summary>
        /// Changed in this class only by the isRead setter.
        /// </summary>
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
}
