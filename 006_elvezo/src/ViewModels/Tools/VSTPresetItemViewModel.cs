/*
 * Backs one row of the preset list, with a title that can be edited in place and a remove button.
 * Two reserved titles mark reset entries: for them, pointer-over state is never stored and remove
 * does nothing. Every other row hands itself to ProcessViewModel.Instance.EnterDeleteMode.
 */
using ReactiveUI;
using System.Windows.Input;

namespace elvezo.ViewModels.Tools
{
    public class VSTPresetItemViewModel : ReactiveObject
    {
        public VSTPresetItemViewModel()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }

        private string _OldTitle = "";
        /// <summary>
        /// Set without a change notification; it holds the title captured when editing starts.
        /// </summary>
        public string OldTitle
        {
            get => _OldTitle;
            set
            {
                _OldTitle = value;
            }
        }

        private string _Title;
        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        private string _FullPath;
        public string FullPath
        {
            get => _FullPath;
            set => this.RaiseAndSetIfChanged(ref _FullPath, value);
        }

        public ICommand RemoveCommand { get; }

        private bool _IsEditing;
        public bool IsEditing
        {
            get => _IsEditing;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEditing, value);

                // Every set to true, even when it is already true, copies the current Title into
                // OldTitle, so the title from before the edit stays available.
                if (value)
                {
                    OldTitle = Title;
                }
            }
        }

        private bool _IsPointerOver;
        public bool IsPointerOver
        {
            get => _IsPointerOver;
            set
            {
                // Reset rows never show hover state, because the new value is not stored.
                if (Title == "(-- reset main rack --)" || Title == "(-- reset monitor section --)")
                {
                    return;
                }
                this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
            }
        }

        private void OnRemove()
        {
            if (Title == "(-- reset main rack --)" || Title == "(-- reset monitor section --)")
            {
                return;
            }
            ProcessViewModel.Instance.EnterDeleteMode(this);
        }
    }
}
