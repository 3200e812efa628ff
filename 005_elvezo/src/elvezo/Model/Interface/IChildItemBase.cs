/*
 * Contract for a node in a tree of items: each node points to an Owner node and holds Children in
 * an observable collection, so bound views follow additions and removals. Beside display state
 * (title, tooltip, colour, opacity, font size) and many interaction flags, a node carries a click
 * command, an edition level, and actions for the search block and pinning.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using elvezo.Model.Enum;

namespace elvezo.Model.Interface
{
    public interface IChildItemBase
    {
        string Id { get; set; }

        string Title { get; set; }

        string ToolTip { get; set; }

        uint ForgroundColor { get; set; }

        bool IsVisible { get; set; }

        bool IsExpanded { get; set; }

        bool IsSelected { get; set; }

        bool IsHighlighted { get; set; }

        bool IsMouseOver { get; set; }

        bool IsVisibleMoreOption { get; set; }

        bool IsShowHide { get; set; }
        
        bool HasChildren { get; set; }

        bool IsStayingOnSelect { get; set; }
        bool IsCollapseWhenClick { get; set; }

        double BallOpacity { get; set; }

        double FontSize { get; set; }

        bool IsEnabledText { get; set; }
        bool IsPinned { get; set; }

        IChildItemBase Owner { get; set; }

        ObservableCollection<IChildItemBase> Children { get; set; }

        ICommand ClickCommand { get; set; }

        VersionControl Version { get; set; }


        void PutIntoSearchBlock();
        void PinUnpinNode();
    }
}
