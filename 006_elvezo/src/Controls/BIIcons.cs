using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace elvezo.Icons
{
    /// <summary>Base of the app's line icons: a PathIcon drawn in the foreground colour.</summary>
    public abstract class BIIcon : PathIcon
    {
        protected BIIcon(string data)
        {
            Data = Geometry.Parse(data);
            Width = 16;
            Height = 16;
        }

        protected override Type StyleKeyOverride => typeof(PathIcon);
    }

    /// <summary>Arrow pointing left (back to the first word).</summary>
    public class BIArrowLeft : BIIcon
    {
        public BIArrowLeft() : base("M10,2 L4,8 L10,14 L11.4,12.6 L6.8,8 L11.4,3.4 Z") { }
    }

    /// <summary>Arrow pointing up to a bar (to the top).</summary>
    public class BIArrowToTop : BIIcon
    {
        public BIArrowToTop() : base("M2,1 H14 V2.5 H2 Z M8,4 L13,9 L11.6,10.4 L9,7.8 V15 H7 V7.8 L4.4,10.4 L3,9 Z") { }
    }

    /// <summary>Next (chevron right).</summary>
    public class BINavNext : BIIcon
    {
        public BINavNext() : base("M5,2 L11,8 L5,14 L3.6,12.6 L8.2,8 L3.6,3.4 Z M10,2 H12 V14 H10 Z") { }
    }

    /// <summary>Previous (chevron left).</summary>
    public class BINavPrevious : BIIcon
    {
        public BINavPrevious() : base("M11,2 L5,8 L11,14 L12.4,12.6 L7.8,8 L12.4,3.4 Z M4,2 H6 V14 H4 Z") { }
    }
}
