/*
 * Wraps a header option model so its name, width, visibility and display order can be bound with
 * change notifications, writing straight into the model's fields. Changing visibility also pushes
 * the new value to three places: the matching saved option, the grid column held in Tag, and, for
 * the art and waveform columns, the checked state of the related menu item.
 */
using ReactiveUI;
using System.Linq;

namespace elvezo.ViewModels.Documents
{
    public class ResultsListHeaderOptionViewModel : ReactiveObject
    {
        private Model.HeaderOption _HeaderOption;

        public ResultsListHeaderOptionViewModel(Model.HeaderOption option)
        {
            _HeaderOption = option;
        }

        public string Name
        {
            get => _HeaderOption.Name;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.Name, value);
        }

        public double Width
        {
            get => _HeaderOption.Width;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.Width, value);
        }

        public bool IsVisible
        {
            get => _HeaderOption.IsVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _HeaderOption.IsVisible, value);
                // Tag must hold the grid column this option belongs to, because the column's
                // header text is the key used to find the saved option.
                var column = Tag as BHDataGridColumn;
                var item = Models.elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Where(x => x.Name == (string)column.Header).FirstOrDefault();
                // The column and the saved option are updated only when a saved option with the
                // same name as the header is found.
                if (item != null)
                {
                    item.IsVisible = value;
                    column.IsVisible = value;
                }

                var hdr = (string)column?.Header;
                if (hdr == "art")
                {
                    if (MenuBinding.MainMenuService.Instance?.Options_ResultsList_Show_Album_Art != null)
                        ((Model.Menu.MenuItemModel)MenuBinding.MainMenuService.Instance.Options_ResultsList_Show_Album_Art).IsChecked = value;
                }
                else if (hdr == "waveform")
                {
                    if (MenuBinding.MainMenuService.Instance?.Options_ResultsList_Show_Mini_Waveforms != null)
                        ((Model.Menu.MenuItemModel)MenuBinding.MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms).IsChecked = value;
                }
            }
        }

        public int DisplayIndex
        {
            get => _HeaderOption.DisplayIndex;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.DisplayIndex, value);
        }

        public object Tag;
    }
}
