/*
 * Drives three tool flows end to end in the headless app: the upload panel against a local S3rver
 * process, and the sound generator panel and the cloud-pack EULA window against a local
 * CloudServer serving a temp folder. Each test points the app at its server through an environment
 * variable. It then works the real controls, with synthetic mouse clicks or by setting their boxes
 * directly, and checks the result from outside: in the bucket, on disk or in drawn pixels. In
 * finally, each test puts back the singletons, options, environment variables and taglist entries
 * it changed, and stops its server.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Controls;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using SkiaSharp;

namespace AppUI.Tests
{
    /// <summary>
    /// The upload panel against the S3 stand-in, the generator panel against its web stand-in and the cloud-pack EULA
    /// window, each started from its control in the app.
    /// </summary>
    public class UploadGeneratorTests
    {
        /// <summary>
        /// Finds the one Button under root whose Content is exactly this string; Single throws when
        /// none or several match, so the label must be unique within root.
        /// </summary>
        private static void Click(Control root, string content)
        {
            // Pressed and released with the mouse over its middle, as the user clicks it.
            var button = root.GetVisualDescendants().OfType<Button>().Single(b => (b.Content as string) == content);
            // Scrolls the button into view and runs queued layout jobs, so its Bounds and position
            // are current before the click point is computed.
            button.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            var window = (Window)TopLevel.GetTopLevel(button);
            // The button's centre in window coordinates; TranslatePoint gives null when the two
            // share no visual root, and .Value then throws.
            var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window).Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// Returns the command of a View menu item by its label; the menu header is matched
        /// literally as "_View", with its access-key underscore.
        /// </summary>
        private static System.Windows.Input.ICommand ViewItem(string label) =>
            MainWindowViewModel.Instance.MenuViewModel.Items.First(i => i.Label == "_View").Children.First(i => i.Label == label).Command;

        /// <summary>The S3 stand-in (npm s3rver, installed in stubs/S3rver) on a free loopback port with one bucket.</summary>
        private static (System.Diagnostics.Process, string) StartS3(string folder, string bucket)
        {
            // Walks up from the test output folder to the folder holding elvezo.sln, under which
            // the stubs folder with the installed s3rver package lives.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "elvezo.sln")))
                root = Path.GetDirectoryName(root);
            // Binding port 0 lets the OS pick a free loopback port; the port is read and released
            // for the node process to take.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Runs node directly, without the shell; ArgumentList passes each argument as its own
            // item, so the folder path needs no quoting.
            var start = new System.Diagnostics.ProcessStartInfo("node") { UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(root, "stubs", "S3rver", "node_modules", "s3rver", "bin", "s3rver.js"),
                "--directory", folder, "--address", "127.0.0.1", "--port", port.ToString(), "--configure-bucket", bucket, "--silent" })
                start.ArgumentList.Add(arg);
            var process = System.Diagnostics.Process.Start(start);
            // Process.Start returns before the server listens, so this polls until a TCP connect
            // to the port succeeds.
            LibraryTreeTests.Until(() =>
            {
                using var client = new System.Net.Sockets.TcpClient();
                try { client.Connect(System.Net.IPAddress.Loopback, port); return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            });
            return (process, $"http://127.0.0.1:{port}");
        }

        [AvaloniaFact]
        public async Task Upload_panel_validates_the_taglist_files_and_uploads_them_into_the_storage_bucket()
        {
            // Each run gets its own temp folder; the s3 folder under it is the server's storage
            // and is removed with the rest in finally.
            string dir = Directory.CreateTempSubdirectory("appui-upload-").FullName;
            var (s3, url) = StartS3(Path.Combine(dir, "s3"), "packs");
            // The old value is kept so finally can restore it, because the variable is
            // process-wide.
            string oldUrl = Environment.GetEnvironmentVariable("ELVEZO_S3_URL");
            // Points the app's upload at the local server; the listing below checks that the
            // objects arrived there.
            Environment.SetEnvironmentVariable("ELVEZO_S3_URL", url);
            var taglist = elvezo.ViewModels.Documents.TaglistViewModel.Instance;
            LibraryTreeTests.Until(() => taglist.SelectedTag != null);
            // Copies the tag's entries so finally can restore them after the test clears the tag.
            var kept = taglist.SelectedTag.TagChildren.ToList();
            Window window = null;
            try
            {
                // Two sounds in the taglist.
                string[] files = { Path.Combine(dir, "door.wav"), Path.Combine(dir, "rain.wav") };
                foreach (string file in files)
                    SearchResultsTests.WriteWav(file, 0.5);
                // Cleared first, so the panel's file count is exactly the two files added here.
                taglist.SelectedTag.TagChildren.Clear();
                taglist.AddGeneratedFilesToTaglist(files);

                // View > Upload Panel; the user names the pack, enters the storage's keys and bucket, validates and uploads.
                ViewItem("Upload Panel").Execute(null);
                (window, var view) = ToolViewTests.Open("Upload");
                // The fields are told apart by their watermark text; Single fails the test if a
                // watermark is missing or repeated.
                var boxes = view.GetVisualDescendants().OfType<TextBox>().ToList();
                boxes.Single(b => b.Watermark == "My Sound Pack").Text = "My Doors";
                boxes.Single(b => b.Watermark == "Enter access key").Text = "S3RVER";
                boxes.Single(b => b.Watermark == "Enter secret key").Text = "S3RVER";
                boxes.Single(b => b.Watermark == "my-bucket").Text = "packs";
                Click(view, "Validate");
                var vm = (UploadViewModel)view.DataContext;
                LibraryTreeTests.Until(() => vm.IsValidated);
                Assert.Equal(2, vm.FileCount);
                Click(view, "Start Upload");
                // Waits for processing to end with a status beginning "Uploaded"; the exact
                // message then also checks the file count and the bucket.
                LibraryTreeTests.Until(() => !vm.IsProcessing && vm.StatusMessage.StartsWith("Uploaded"), 60);
                Assert.Equal("Uploaded 2 file(s) to packs.", vm.StatusMessage);

                // The objects are in the stand-in's bucket with the files' bytes.
                using var client = new Amazon.S3.AmazonS3Client(new Amazon.Runtime.BasicAWSCredentials("S3RVER", "S3RVER"),
                    new Amazon.S3.AmazonS3Config { ServiceURL = url, ForcePathStyle = true });
                // A separate SDK client with the same keys and path-style URLs lists the bucket,
                // independently of the app.
                var listed = await client.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = "packs" });
                // Keys are the pack name, a slash and the file name; they are sorted so the
                // listing order does not matter.
                Assert.Equal(new[] { "My Doors/door.wav", "My Doors/rain.wav" }, listed.S3Objects.Select(o => o.Key).OrderBy(k => k));
                using var got = await client.GetObjectAsync("packs", "My Doors/rain.wav");
                using var bytes = new MemoryStream();
                await got.ResponseStream.CopyToAsync(bytes);
                // The stored bytes of rain.wav must equal the file on disk.
                Assert.Equal(File.ReadAllBytes(files[1]), bytes.ToArray());
            }
            finally
            {
                // window stays null if the panel never opened, so the close is null-conditional.
                window?.Close();
                // Restores the tag's original entries and saves the tag, so the saved taglist is
                // as it was before.
                taglist.SelectedTag.TagChildren.Clear();
                foreach (var item in kept)
                    taglist.SelectedTag.TagChildren.Add(item);
                taglist.Save(taglist.SelectedTag);
                Environment.SetEnvironmentVariable("ELVEZO_S3_URL", oldUrl);
                // Kill(true) ends the node process tree, and WaitForExit blocks until it has
                // ended, before the folder is deleted.
                s3.Kill(true);
                s3.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Generator_panel_speaks_the_prompt_in_the_chosen_voice_saves_it_and_adds_it_to_the_taglist()
        {
            string served = Directory.CreateTempSubdirectory("appui-gen-").FullName;
            // A local CloudServer serves the temp folder; its BaseUrl goes into
            // ELVEZO_GENERATOR_URL for the generator panel.
            var server = await CloudServer.CloudServer.StartAsync(served);
            string oldUrl = Environment.GetEnvironmentVariable("ELVEZO_GENERATOR_URL");
            Environment.SetEnvironmentVariable("ELVEZO_GENERATOR_URL", server.BaseUrl);
            var mw = MainWindowViewModel.Instance;
            // Creates the generator options when none exist yet; the four values changed below are
            // saved as a tuple and put back in finally.
            var option = elvezo.Models.elvezoOptions.Instance.GeneratorOption ??= new elvezo.Models.Options.GeneratorOption();
            var saved = (mw.Version, option.OutputFolder, option.AutoImport, option.GenerationType);
            var taglist = elvezo.ViewModels.Documents.TaglistViewModel.Instance;
            Window window = null;
            try
            {
                // View > AI Generator opens the panel (not in the Free edition).
                mw.Version = elvezo.Model.Enum.VersionControl.Advanced;
                // Output goes under the temp folder, so the deletion in finally also removes the
                // generated file.
                option.OutputFolder = Path.Combine(served, "out");
                ViewItem("AI Generator").Execute(null);
                (window, var view) = ToolViewTests.Open("Generator");

                // The service's voices are listed; the user picks one, speech, a prompt and Add to Taglist.
                var voices = view.FindControl<ComboBox>("cmbVoices");
                // The voice list fills from the server later, so the test waits for three entries;
                // index 1 then picks the voice whose name the file name is checked for.
                LibraryTreeTests.Until(() => voices.ItemCount == 3);
                voices.SelectedIndex = 1;
                // Speech is chosen by its radio label, the prompt goes into the one multi-line
                // TextBox, and the view's only CheckBox is the add-to-taglist switch.
                view.GetVisualDescendants().OfType<RadioButton>().Single(r => (r.Content as string) == "Speech").IsChecked = true;
                view.GetVisualDescendants().OfType<TextBox>().Single(t => t.AcceptsReturn).Text = "door opens slowly";
                view.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
                LibraryTreeTests.Until(() => taglist.SelectedTag != null);
                int before = taglist.SelectedTag.TagChildren.Count;
                Click(view, "Generate");

                // Generation counts as done when the tag has exactly one more entry, which is
                // taken to be the new file.
                LibraryTreeTests.Until(() => taglist.SelectedTag.TagChildren.Count == before + 1);
                var added = taglist.SelectedTag.TagChildren.Last();
                string file = Path.Combine(added.Path, added.FileName);
                Assert.Equal(option.OutputFolder, Path.GetDirectoryName(file));
                // The name begins with the generation type, the chosen voice's name and the prompt
                // with its spaces turned to underscores.
                Assert.StartsWith("Speech-Bram-door_opens_slowly", added.FileName);
                // A mono 44.1 kHz WAV with sound in it.
                byte[] wav = File.ReadAllBytes(file);
                // Reads the canonical 44-byte header: the RIFF tag, the channel count at byte 22
                // and the sample rate at byte 24.
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
                Assert.Equal((1, 44100), (BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24)));
                // Index i starts at 22, so the scan reads 16-bit samples from byte 44 to the end;
                // at least one must exceed 5000 in magnitude, so a silent file fails.
                Assert.Contains(Enumerable.Range(22, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, i * 2)), v => Math.Abs((int)v) > 5000);
                // Takes the new entry out of the tag again and saves the tag.
                taglist.SelectedTag.TagChildren.Remove(added);
                taglist.Save(taglist.SelectedTag);
            }
            finally
            {
                window?.Close();
                (mw.Version, option.OutputFolder, option.AutoImport, option.GenerationType) = saved;
                Environment.SetEnvironmentVariable("ELVEZO_GENERATOR_URL", oldUrl);
                await server.DisposeAsync();
                Directory.Delete(served, true);
            }
        }

        [AvaloniaFact]
        public async Task Pack_row_click_opens_its_eula_drawn_light_inside_its_box_and_one_dont_agree_returns_the_row()
        {
            // The EULA opens on the view of the main window made last: one made now, drawn by this test's platform (a window
            // an earlier test made is drawn by a platform that has ended).
            var before = elvezo.Views.MainWindow.Instance;
            // Clearing Instance lets MainWindowUp build a new main window on this test's platform;
            // the earlier one is put back in finally.
            elvezo.Views.MainWindow.Instance = null;
            TransferCommandTests.MainWindowUp();
            string served = Directory.CreateTempSubdirectory("appui-eula-").FullName;
            Directory.CreateDirectory(Path.Combine(served, "cloudpacks", "_000", "_EULA"));
            // A short two-paragraph RTF licence in the served tree; it is the text the EULA box
            // lays out and draws below.
            File.WriteAllText(Path.Combine(served, "cloudpacks", "_000", "_EULA", "QE.rtf"),
                @"{\rtf1\ansi{\fonttbl{\f0 DejaVu Sans;}}\f0\fs24 Plain licence text of the test pack.\par Second paragraph.\par}");
            var server = await CloudServer.CloudServer.StartAsync(served);
            string oldUrl = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
            Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", server.BaseUrl);
            // A signed-in user whose licence lets free packs stream (the app's own licence check reads it).
            var licences = LicenseWindowViewModel.Instance;
            // Saves the activated licence and replaces it with one whose subscription ends a year
            // from now; finally restores the saved one.
            var licence = licences.ActivatedLicense;
            licences.ActivatedLicense = new LicenseViewModel(new elvezo.License.License { UserID = "12", SubscriptionEnd = DateTime.Now.AddYears(1) });
            var tree = NodeTreeViewModel.Instance;
            // A pack row as the tree makes them: not staying selected once clicked.
            var item = new CloudPackItem { Id = "9901", SKU = "QE-000", Price = "Free", Title = "Qe Audio", Company = "Qe Audio", Description = "Test pack", IsStayingOnSelect = false };
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // One click on the pack's row queues it: its EULA opens.
                tree.CloudPacks.Children.Add(item);
                tree.CloudPacks.Expand();
                // Clicks the row's title text with a real press and release, which queues the
                // pack.
                TreeCellTests.Click(window, TreeCellTests.Cell(main, item).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == item.Title));
                // Waits until the EULA view is visible and its rtfViewer box has a driver for the
                // text.
                LibraryTreeTests.Until(() => MainWindowViewModel.Instance.IsVisibleEULAView && EULAView.Instance.FindControl<EULABox>("rtfViewer").RichTextDriver != null);

                // The text is laid out in the box's own area (origin 0,0) and drawn light on the dark background.
                var box = EULAView.Instance.FindControl<EULABox>("rtfViewer");
                // Layout must give the box a width and the driver a measured height before the
                // drawing is checked.
                LibraryTreeTests.Until(() => box.IsEffectivelyVisible && box.Bounds.Width > 0 && box.RichTextDriver.MeasuredHeight > 0);
                var driver = box.RichTextDriver;
                // Forces headless render ticks until the driver has been given a width.
                LibraryTreeTests.Until(() =>
                {
                    Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                    return driver.Bounds.Width > 0;
                });
                // The driver must fill the box's whole area at origin 0,0, not an offset
                // rectangle.
                Assert.Equal(new Rect(box.Bounds.Size), driver.Bounds);
                // Draws the driver alone into a bitmap the size of the box, through a Skia canvas
                // wrapped at 96 DPI.
                using var bitmap = new SKBitmap((int)box.Bounds.Width, (int)box.Bounds.Height);
                using (var canvas = new SKCanvas(bitmap))
                {
                    var impl = Avalonia.Skia.Helpers.DrawingContextHelper.WrapSkiaCanvas(canvas, new Vector(96, 96));
                    // The ImmediateDrawingContext is built through reflection around the wrapped
                    // canvas, with both public and non-public constructors allowed.
                    var context = (ImmediateDrawingContext)Activator.CreateInstance(typeof(ImmediateDrawingContext),
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { impl, true }, null);
                    driver.Render(context);
                }
                // Counts pixels whose red channel exceeds 120; the text must be drawn light, so
                // more than 50 such pixels are required.
                int light = 0;
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        if (bitmap.GetPixel(x, y).Red > 120)
                            light++;
                Assert.True(light > 50, $"{light} light pixels");

                // One Don't Agree closes the window for good (the pack was queued once) and the row is back to its normal state.
                Click(EULAView.Instance, "Don't Agree");
                // Waits until the row is back to normal: not shown as hidden, its title line back
                // to the description, and not processing.
                LibraryTreeTests.Until(() => !item.IsShowHide && item.ProcessingTitle == "Test pack" && !item.IsProcessing);
                // Then lets a full second pass, so the asserts below would catch a EULA reopened
                // by a second queue entry.
                var settled = DateTime.Now.AddSeconds(1);
                LibraryTreeTests.Until(() => DateTime.Now > settled);
                Assert.False(MainWindowViewModel.Instance.IsVisibleEULAView);
                Assert.False(tree.CloudPacks.IsProcessingQueue);
                // No model has been set on the row.
                Assert.Null(item.Model);
            }
            finally
            {
                window.Close();
                tree.CloudPacks.Children.Remove(item);
                licences.ActivatedLicense = licence;
                // Puts back the earlier main window, or keeps the one made here when there was
                // none.
                elvezo.Views.MainWindow.Instance = before ?? elvezo.Views.MainWindow.Instance;
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", oldUrl);
                await server.DisposeAsync();
                Directory.Delete(served, true);
            }
        }
    }
}
