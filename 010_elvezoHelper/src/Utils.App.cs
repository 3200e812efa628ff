using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace elvezo.Helper
{
    /// <summary>
    /// The app's input state and small UI helpers. The key and mouse fields are written by the
    /// app's window and key hook handlers and read wherever a command depends on a held key;
    /// MainInfoBar is set by the main window to the panel that holds its info bars.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>The last key pressed in the main window (Key.None once released).</summary>
        public static Key LastKeyDown { get; set; }

        /// <summary>The modifier key held down (Ctrl, Shift, Alt, Win/Cmd), Key.None when none is.</summary>
        public static Key LastSpecialKeyDown { get; set; }

        /// <summary>Where the mouse was at the last pointer press.</summary>
        public static Point LastMousePos { get; set; }

        /// <summary>The main window's info bar panel; progress and transfer bars are added to it.</summary>
        public static Panel MainInfoBar { get; set; }

        /// <summary>Height of the waveform image (the offline-file image is drawn at 800 x 85).</summary>
        public static double WaveformHeight { get; set; } = 85;

        /// <summary>Ctrl is held (Cmd on macOS).</summary>
        public static bool IsCtrlOrCMDKeyDown()
        {
            return IsMacOS()
                ? LastSpecialKeyDown == Key.LWin || LastSpecialKeyDown == Key.RWin
                : LastSpecialKeyDown == Key.LeftCtrl || LastSpecialKeyDown == Key.RightCtrl;
        }

        /// <summary>The event's modifiers hold Ctrl (Cmd on macOS).</summary>
        public static bool IsCtrlOrCMDKeyDown(KeyModifiers modifiers)
        {
            return modifiers.HasFlag(IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);
        }

        /// <summary>Ctrl is held (Option on macOS).</summary>
        public static bool IsCtrlOrOptionKeyDown()
        {
            return IsMacOS()
                ? IsAltKeyDown()
                : LastSpecialKeyDown == Key.LeftCtrl || LastSpecialKeyDown == Key.RightCtrl;
        }

        /// <summary>Alt (Option on macOS) is held.</summary>
        public static bool IsAltKeyDown()
        {
            return LastSpecialKeyDown == Key.LeftAlt || LastSpecialKeyDown == Key.RightAlt;
        }

        /// <summary>Runs the action on the UI thread: at once when already there, else queued.</summary>
        public static void UIThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.UIThread.Post(action);
            }
        }

        private static FormattedText MakeText(string text, double fontSize)
        {
            return new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
                fontSize, Brushes.White);
        }

        /// <summary>Width of the text in the default font at the given size.</summary>
        public static double MeasureString(string text, double fontSize = 12)
        {
            return MakeText(text, fontSize).Width;
        }

        /// <summary>
        /// A waveform-sized image (800 x WaveformHeight) for a file that can't be read: the text
        /// rides up and down across the image like a waveform, outlined with strokeSize, and the
        /// file's name sits in the lower left corner.
        /// </summary>
        public static RenderTargetBitmap RenderTextWaveformImage(string path, string text, int strokeSize)
        {
            const int width = 800;
            int height = Math.Max(1, (int)WaveformHeight);
            var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
            using (var context = bitmap.CreateDrawingContext())
            {
                var word = MakeText(text, height / 4.0);
                var pen = new Pen(Brushes.DimGray, Math.Max(1, strokeSize) / 4.0);
                double step = word.Width + 20;
                double amplitude = Math.Max(0, (height - word.Height) / 2.0);
                for (int i = 0; i * step < width; i++)
                {
                    double y = amplitude + amplitude * Math.Sin(i * Math.PI / 2);
                    context.DrawGeometry(Brushes.LightGray, pen, word.BuildGeometry(new Point(i * step + 10, y)));
                }
                var name = MakeText(Path.GetFileName(path ?? ""), 9);
                context.DrawText(name, new Point(4, height - name.Height - 2));
            }
            return bitmap;
        }

        /// <summary>
        /// A message for one of the app's windows (the TitleType value names it: XFER...), handed
        /// to the app's message handler like ShowInfoMessage with Where = that name.
        /// </summary>
        public static Task ShowWindowMessage(Enum titleType, LogEventType eventType, string title, string message, Action action)
        {
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, Action = action, Where = titleType?.ToString() ?? "Main"
            });
        }

        /// <summary>
        /// Progress of a job (the ProgressType value names it, e.g. DoSearch): the count goes to
        /// the app's status text of that name while isShowing, and is cleared after.
        /// </summary>
        public static void OnProgressChanged(int value, Enum progressType, bool isShowing)
        {
            Status(progressType?.ToString() ?? "", isShowing ? value.ToString() : "");
        }

        /// <summary>
        /// Tells that a transfer is done: the app's image of that resource key (when it has one)
        /// and the count of files, with an OK button.
        /// </summary>
        public static Task ShowTransferDoneInfoDialogAsync(object imageKey, int fileCount)
        {
            string text = fileCount + (fileCount == 1 ? " file" : " files") + " transferred.";
            LogWrite(LogEventType.Information, "Transfer done: " + text);
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                var panel = new StackPanel { Spacing = 12 };
                if (imageKey != null && Application.Current != null &&
                    Application.Current.TryFindResource(imageKey, out object image) && image is IImage source)
                {
                    panel.Children.Add(new Image { Source = source, MaxHeight = 160 });
                }
                panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
                var dialog = new FluentAvalonia.UI.Controls.ContentDialog
                {
                    Title = "Transfer Done:",
                    Content = panel,
                    PrimaryButtonText = "OK",
                    DefaultButton = FluentAvalonia.UI.Controls.ContentDialogButton.Primary
                };
                return dialog.ShowAsync();
            });
        }
    }
}
