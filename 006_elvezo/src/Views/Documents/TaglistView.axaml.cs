using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using elvezo.ViewModels.Documents;

namespace elvezo.Views.Documents;

/// <summary>
/// The taglist document: its data context is the dock's TaglistViewModel.
/// </summary>
public partial class TaglistView : UserControl
{
    public TaglistView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A double tap on a taglist starts the rename of its title (the default list keeps its name):
    /// the rename box shows with the title selected, and its keys go to RenameBoxKeyDownCommand.
    /// </summary>
    private void OnTaglist_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not TagItemViewModel item || item.Title == "(default)" || DataContext is not TaglistViewModel vm)
            return;
        foreach (var other in vm.TagList)
            other.IsEditing = false;
        item.IsEditing = true;
        var box = (sender as Panel)?.Children.OfType<TextBox>().FirstOrDefault();
        box?.Focus();
        box?.SelectAll();
    }
}
