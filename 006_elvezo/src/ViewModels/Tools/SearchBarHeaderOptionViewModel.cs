/*
 * Wraps a HeaderOption model so its name, width, visibility and display order can be bound with
 * ReactiveUI change notifications, each setter writing straight into the model's fields, and
 * mirrors visibility changes into the shared SearchBarViewModel's search field checklist when that
 * instance exists.
 */
using elvezo.Model;
using ReactiveUI;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// Represents an option for controlling column visibility in the search bar header.
    /// </summary>
    public class SearchBarHeaderOptionViewModel : ReactiveObject
    {
        private HeaderOption _HeaderOption;

        public object? Tag;

        public SearchBarHeaderOptionViewModel()
        {
            _HeaderOption = new HeaderOption();
        }

        public SearchBarHeaderOptionViewModel(HeaderOption option)
        {
            _HeaderOption = option;
        }

        public string Name
        {
            get { return _HeaderOption.Name; }
            // RaiseAndSetIfChanged takes the model's member by ref, so Name, Width, IsVisible and
            // DisplayIndex must stay fields of HeaderOption rather than properties.
            set { this.RaiseAndSetIfChanged(ref _HeaderOption.Name, value); }
        }

        public double Width
        {
            get { return _HeaderOption.Width; }
            set { this.RaiseAndSetIfChanged(ref _HeaderOption.Width, value); }
        }

        public bool IsVisible
        {
            get
            {
                return _HeaderOption.IsVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _HeaderOption.IsVisible, value);
                // Also update the search field checklist in SearchBarViewModel
                if (SearchBarViewModel.Instance != null)
                {
                    // This runs on every set, even when the value is unchanged, and is keyed by
                    // the current Name, so an entry written under an earlier name is left as it
                    // was.
                    SearchBarViewModel.Instance.SearchFieldCheckList[this.Name] = value;
                }
            }
        }

        public int DisplayIndex
        {
            get { return _HeaderOption.DisplayIndex; }
            set { this.RaiseAndSetIfChanged(ref _HeaderOption.DisplayIndex, value); }
        }
    }
}
