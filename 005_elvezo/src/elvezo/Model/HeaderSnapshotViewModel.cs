/*
 * Holds a title, a visibility flag and a command for one header snapshot entry. Each property
 * setter uses RaiseAndSetIfChanged, so a change notification is sent only when the new value
 * differs. Title starts empty, IsVisible starts true, and the command starts null.
 */
using ReactiveUI;
using System.Windows.Input;

namespace elvezo.Model
{
    public class HeaderSnapshotViewModel : ReactiveObject
    {
        private string _Title = "";
        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        private bool _IsVisible = true;
        public bool IsVisible
        {
            get => _IsVisible;
            set => this.RaiseAndSetIfChanged(ref _IsVisible, value);
        }

        private ICommand? _SnapshotCommand;
        public ICommand? SnapshotCommand
        {
            get => _SnapshotCommand;
            set => this.RaiseAndSetIfChanged(ref _SnapshotCommand, value);
        }

    }
}
