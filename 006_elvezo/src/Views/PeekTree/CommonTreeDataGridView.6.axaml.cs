using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.PeekTree;
using System;

namespace elvezo.Views.PeekTree;

public partial class CommonTreeDataGridView : UserControl {
    #region Templates
    /// <summary>
    /// Rows whose item is a CollectionRoot get their content from BuildCollectionRootContent.
    /// </summary>
    private static DataTemplate CreateCollectionRootTemplate() {
        return new DataTemplate {
            DataType = typeof(CollectionRoot),
            Content = (Func<IServiceProvider, object>)BuildCollectionRootContent
        };
    }
    #endregion

    #region Events
    private void TreeDataGrid_DoubleTapped(object? sender,
        TappedEventArgs e) {
        // Get the original control so X & Y coordinates are relative
        // to what was double-tapped. If we utilize the sender object it
        // will return values relative to TreeDataGrid only.
        Control? control = e.Source as Control;
        // A tap on a non-Control source has nothing to read a DataContext from, so it is ignored.
        if (control == null) return;

        if (control.DataContext is PeekNode node) {
            // Only rows whose DataContext is a PeekNode start playback; the position is taken
            // relative to the tapped control, not the whole grid.
            App.PlayerManager.PlayerUI.UpdateTrackInit(node, control, e.GetPosition(control));
        }
    }
    #endregion
}
