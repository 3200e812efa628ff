/*
 * Loads a row's small picture off the UI thread whenever the file, folder or cloud-pack type
 * changes. Load clears the image, copies the two paths and runs Read on a worker task. Read looks
 * for an image beside the file, then for cover bytes in its tags, and returns null on none or on
 * any error. The result is posted back to the UI thread, where a counter shared with Load decides
 * whether it still applies.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model.Enum;

namespace elvezo.Controls
{
    /// <summary>
    /// The small artwork of a results row: the image beside the sound file (same name, .png,
    /// .jpg or .jpeg, in FolderPath or else the file's own folder), else the cover embedded in
    /// its tags. Cloud-pack and web rows show none.
    /// </summary>
    public class MiniArtworkControl : Image
    {
        public static readonly StyledProperty<string> FilePathProperty =
            AvaloniaProperty.Register<MiniArtworkControl, string>(nameof(FilePath));
        public static readonly StyledProperty<string> FolderPathProperty =
            AvaloniaProperty.Register<MiniArtworkControl, string>(nameof(FolderPath));
        public static readonly StyledProperty<CloudPackType> CloudPackTypeProperty =
            AvaloniaProperty.Register<MiniArtworkControl, CloudPackType>(nameof(CloudPackType));

        /// <summary>
        /// Incremented by Load and compared in the posted callback, both on the UI thread.
        /// </summary>
        private int _request;

        public string FilePath { get => GetValue(FilePathProperty); set => SetValue(FilePathProperty, value); }
        public string FolderPath { get => GetValue(FolderPathProperty); set => SetValue(FolderPathProperty, value); }
        public CloudPackType CloudPackType { get => GetValue(CloudPackTypeProperty); set => SetValue(CloudPackTypeProperty, value); }

        protected override Type StyleKeyOverride => typeof(Image);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Each of the three inputs can change the answer. Setting all three in a row starts
            // three loads, and the counter keeps only the last.
            if (change.Property == FilePathProperty || change.Property == FolderPathProperty || change.Property == CloudPackTypeProperty)
                Load();
        }

        private void Load()
        {
            // Rows are recycled: only the last request may set the image.
            int request = ++_request;
            // Styled properties are read here on the UI thread, so the task gets plain copies.
            string file = FilePath;
            string folder = FolderPath;
            // Cleared first so a reused row never keeps the previous file's picture while loading,
            // or when this file has none.
            Source = null;
            if (string.IsNullOrEmpty(file) || CloudPackType != CloudPackType.None || file.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            Task.Run(() => Read(file, folder)).ContinueWith(t =>
            {
                // A faulted or cancelled task, or no picture found, leaves the image cleared.
                if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
                    return;
                Dispatcher.UIThread.Post(() =>
                {
                    // A stale bitmap is disposed, since nothing else holds it.
                    if (request == _request)
                        Source = t.Result;
                    else
                        t.Result.Dispose();
                });
            });
        }

        private static Bitmap Read(string file, string folder)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // FolderPath comes first. For \lib\boom.wav with FolderPath \art the order is
                // \art\boom.png, .jpg, .jpeg, then \lib\boom.png, .jpg, .jpeg, and the first that
                // exists wins.
                foreach (string dir in new[] { folder, Path.GetDirectoryName(file) })
                {
                    if (string.IsNullOrEmpty(dir))
                        continue;
                    foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
                    {
                        string image = Path.Combine(dir, name + ext);
                        if (File.Exists(image))
                            return new Bitmap(image);
                    }
                }
                if (!File.Exists(file))
                    return null;
                byte[] data = Utils.ID3GetCoverImage(file, out _);
                if (data == null)
                    return null;
                using (var ms = new MemoryStream(data))
                    return new Bitmap(ms);
            }
            catch (Exception ex)
            {
                // An unreadable image or tag ends in null after a log line, so the row stays
                // blank.
                Utils.DeepLogWrite("MiniArtworkControl: " + ex.Message);
                return null;
            }
        }
    }
}
