/*
 * Exposes one result-list column's header settings (name, width, visibility, display order) as
 * change-notifying properties over a HeaderOption. Changing visibility also updates the matching
 * entry in the stored options and the grid column held in Tag.
 */
using Avalonia.Controls;
using elvezo.Model;
using elvezo.Models;
using ReactiveUI;
using System.Linq;

namespace elvezo.ViewModels.Documents
{
    public class ResultsListHeaderOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// The setters pass this object's fields by ref, so each change is written straight into
        /// the wrapped HeaderOption passed to the constructor.
        /// </summary>
        private HeaderOption _HeaderOption;
        /// <summary>
        /// Must hold a BHDataGridColumn before IsVisible is set, because the setter casts it and
        /// reads its Header.
        /// </summary>
        public object Tag;
        public ResultsListHeaderOptionViewModel(HeaderOption option)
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
                var column = Tag as BHDataGridColumn;
                // Finds the stored option whose Name equals the column header text, and the first
                // match wins. If none matches, the grid column keeps its old visibility even
                // though the wrapped option has already changed.
                var item = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Where(x => x.Name == (string)column.Header).FirstOrDefault();
                if (item is not null)
                {
                    item.IsVisible = value;
                    (Tag as BHDataGridColumn).IsVisible = value;
                }
            }
        }
        public int DisplayIndex
        {
            get => _HeaderOption.DisplayIndex;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.DisplayIndex, value);
        }
    }
}
