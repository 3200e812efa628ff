/*
 * ReactiveUI view model for one VST plugin entry, whose setters raise change notifications through
 * RaiseAndSetIfChanged. Setting IsEnabled switches the text between normal at full opacity and
 * italic at 0.6 opacity, sets IsVisible to the same value and runs TogglePluginCommand. Setting
 * IsVisible runs ToggleVisibilityCommand, so a single IsEnabled assignment can execute both
 * commands.
 */
using ReactiveUI;

namespace elvezo.Models.Tools
{
    public class VSTPluginViewModel : ReactiveObject
    {
        private string _name;
        private bool _isEnabled;
        private Avalonia.Media.FontStyle _fontStyle;
        private double _textOpacity;
        private bool _isMouseOver;
        private bool _isVisible = true;

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // The command runs on every assignment, even when the value is unchanged, because
                // Execute sits outside RaiseAndSetIfChanged's change check. A null command is
                // skipped.
                this.RaiseAndSetIfChanged(ref _isVisible, value);
                ToggleVisibilityCommand?.Execute(null);
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _isEnabled, value);
                // Reads IsEnabled after the assignment, so the style follows the new value.
                FontStyle = IsEnabled ? Avalonia.Media.FontStyle.Normal : Avalonia.Media.FontStyle.Italic;
                TextOpacity = IsEnabled ? 1.0 : 0.6;
                // Goes through the IsVisible setter, so ToggleVisibilityCommand executes before
                // TogglePluginCommand.
                IsVisible = value;
                TogglePluginCommand?.Execute(null);
            }
        }

        public Avalonia.Media.FontStyle FontStyle
        {
            get => _fontStyle; set => this.RaiseAndSetIfChanged(ref _fontStyle, value);
        }

        public double TextOpacity
        {
            get => _textOpacity; set => this.RaiseAndSetIfChanged(ref _textOpacity, value);
        }


        public System.Windows.Input.ICommand TogglePluginCommand { get; set; }

        public System.Windows.Input.ICommand ToggleVisibilityCommand { get; set; }

        public bool IsMouseOver
        {
            get => _isMouseOver;
            set => this.RaiseAndSetIfChanged(ref _isMouseOver, value);
        }

        /// <summary>
        /// Sets backing fields directly, so construction raises no notifications and runs no
        /// commands.
        /// </summary>
        public VSTPluginViewModel()
        {
            _fontStyle = Avalonia.Media.FontStyle.Normal;
            _textOpacity = 1.0;
            _isVisible = true;
        }
    }
}
