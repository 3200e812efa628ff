/*
 * Stores one column header's settings: a name, a width, a visibility flag and a display position
 * that defaults to 0. The copy constructor and Clone both copy the same four fields one by one, so
 * either can make an independent duplicate to edit without changing the source object.
 */
using ReactiveUI;


namespace elvezo.Model
{
    public class HeaderOption
    {
        public string? Name;
        public double Width;
        public bool IsVisible;
        public int DisplayIndex = 0;

        public HeaderOption()
        {
        }
        
        public HeaderOption(string name, double width, bool isVisible, int disaplayIndex)
        {
            Name = name;
            Width = width;
            IsVisible = isVisible;
            DisplayIndex = disaplayIndex;
        }

        public HeaderOption(HeaderOption option)
        {
            Name = option.Name;
            Width = option.Width;
            IsVisible = option.IsVisible;
            DisplayIndex = option.DisplayIndex;
        }
        public HeaderOption Clone()
        {
            return new HeaderOption
            {
                Name = Name,
                Width = Width,
                IsVisible = IsVisible,
                DisplayIndex = DisplayIndex
            };
        }

    }
}
