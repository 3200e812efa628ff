/*
 * Displays the shared extra-log view model and keeps its scroll viewer at the bottom: each
 * insertion the view model reports posts a scroll-to-end onto the UI thread, and any exception is
 * ignored.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Models.Tools;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

public partial class ExtraLogView : UserControl
{
    private ItemsControl _listLogs;
    private ScrollViewer _scroll;

    public ExtraLogView()
    {
        InitializeComponent(true);

        ExtraLogViewModel.Instance.OnItemInserted += Instance_OnItemInserted;
        DataContext = ExtraLogViewModel.Instance;
        _listLogs = this.FindControl<ItemsControl>("listLogs")!;
        _scroll = this.FindControl<ScrollViewer>("scrollLogs")!;
    }

    private void Instance_OnItemInserted(ExtraLogModel item)
    {
        try
        {
            // Posting lets the event fire from a non-UI thread, since the scroll itself runs later
            // on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    _scroll.ScrollToEnd();
                }
                catch
                {
                    // ignore
                }
            });
        }
        catch
        {
            // ignore
        }
    }
}
