/*
 * Read-only description of a menu entry: label, icon, tooltip, gesture, state flags, and a command
 * with its parameter.
 */
using System.Windows.Input;

namespace elvezo.Model.Menu
{
    public interface IMenuItem
    {
        string Label { get; }
        string Icon { get; }
        string ToolTip { get; }
        ICommand Command { get; }
        object CommandParameter { get; }
        string Gesture { get; }
        bool IsSelectable { get; }
        bool IsChecked { get; }
        bool IsEnabled { get; }
        bool IsVisible { get; }
    }
}
