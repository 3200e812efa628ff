using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Utils = elvezo.Helper.Utils;

namespace AppUI.Tests
{
    /// <summary>
    /// A folder imported as the import window starts it (ImportCommand → ImportBackgroundWorker's whole run) into a
    /// temp catalogue the app switches to, then rescanned from its import node, which hands new files to the worker.
    /// </summary>
    public class ImportWorkerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appui-import-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _messages = new();
        private readonly IDisposable _hearing;
        private static App App => (App)Avalonia.Application.Current;

        public ImportWorkerTests()
        {
            Directory.CreateDirectory(_dir);
            // The main view as the app shows it (the tree the worker's end reads the imports into); it stays open.
            if (InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            App.SwitchDB(Path.Combine(_dir, "catalogue.db"));
            // The messages the app shows, seen as they go out.
            _hearing = LibraryTreeTests.Hear(_messages);
        }

        public void Dispose()
        {
            _hearing.Dispose();
            try
            {
                App.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                NodeTreeViewModel.Instance.ReadImports();
                LibraryTreeTests.Until(() => NodeTreeViewModel.Instance.Imports.Children.All(i => i.Title != "Library"), 60);
            }
            finally
            {
                Directory.Delete(_dir, true);
            }
        }

        private static void WriteWav(string path, int channels, int rate, int bits, double seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int block = channels * bits / 8, bytes = (int)(rate * seconds) * block;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * block); w.Write((short)block); w.Write((short)bits);
            w.Write("data"u8.ToArray()); w.Write(bytes); w.Write(new byte[bytes]);
        }

        private bool Shown(string text)
        {
            lock (_messages) return _messages.Any(m => m.Contains(text));
        }

        [AvaloniaFact]
        public void A_folder_is_imported_by_the_worker_and_a_rescan_adds_only_new_files()
        {
            string library = Path.Combine(_dir, "Library");
            string slam = Path.Combine(library, "Doors", "Door slam.wav");
            WriteWav(slam, 2, 48000, 24, 0.25);
            using (var bext = new BextTransferWriter(false))
            {
                Assert.True(bext.Open(slam));
                Assert.True(bext.Write(new BextChunk { Description = "Door slam, heavy wood" }, false));
            }
            WriteWav(Path.Combine(library, "Rain light.wav"), 1, 44100, 16, 0.5);
            using (var bext = new BextTransferWriter(false))
            {
                // A key=value line of the description whose name has no prefix character.
                Assert.True(bext.Open(Path.Combine(library, "Rain light.wav")));
                Assert.True(bext.Write(new BextChunk { Description = "Rain\nnote=on a tin roof" }, false));
            }
            File.WriteAllText(Path.Combine(library, "notes.txt"), "not audio");
            // The library was on disk before the import (the catalogue keeps its scan time to the second).
            foreach (var f in Directory.GetFiles(library, "*", SearchOption.AllDirectories))
                File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-1));

            var window = ImportWindowViewModel.Instance;
            window.ImportPath = library;
            window.ImportName = "Library";
            window.IsNewImport = true;
            window.ImportCommand.Execute(null);
            var tree = NodeTreeViewModel.Instance;
            LibraryTreeTests.Until(() => !MainWindowViewModel.Instance.IsImporting && tree.Imports.Children.Any(i => i.Title == "Library"), 60);

            var rows = App.GetDBProvider().OnGetAllRecords().Result.OrderBy(s => s.filename).ToList();
            Assert.Equal(new[] { "Door slam.wav", "Rain light.wav" }, rows.Select(s => s.filename));
            Assert.Equal((2L, 48000L, 24L), (rows[0].channels, rows[0].sample_rate, rows[0].bit_depth));
            Assert.Equal(0.25, rows[0].length.Value, 2);
            Assert.Equal("Door slam, heavy wood", rows[0].description);
            Assert.Equal((1L, 44100L, 16L), (rows[1].channels, rows[1].sample_rate, rows[1].bit_depth));
            Assert.Equal(0.5, rows[1].length.Value, 2);
            Assert.Equal("on a tin roof", rows[1].notes);
            var import = (ImportItem)tree.Imports.Children.Single(i => i.Title == "Library");

            using (LibraryTreeTests.Answer(yes: true))
            {
                // Nothing changed on disk: the rescan says so and adds nothing.
                import.RescanCommand.Execute(null);
                LibraryTreeTests.Until(() => Shown("no changes"), 60);
                Assert.Equal(2, App.GetDBProvider().OnGetAllRecords().Result.Count);

                // One new file: the worker runs as a rescan of only that file.
                WriteWav(Path.Combine(library, "Doors", "Door knock.wav"), 1, 44100, 16, 0.1);
                using (var bext = new BextTransferWriter(false))
                {
                    // Several key=value words on the one line of the description.
                    Assert.True(bext.Open(Path.Combine(library, "Doors", "Door knock.wav")));
                    Assert.True(bext.Write(new BextChunk { Description = "sSCENE=12 sTAKE=3 sNOTE=knock twice" }, false));
                }
                import.RescanCommand.Execute(null);
                LibraryTreeTests.Until(() => Shown("Import Rescan Completed:") && !MainWindowViewModel.Instance.IsImporting, 60);
            }
            Assert.True(Shown("Imported 1 from 1 files"));
            Assert.Equal(new[] { "Door knock.wav", "Door slam.wav", "Rain light.wav" },
                App.GetDBProvider().OnGetAllRecords().Result.Select(s => s.filename).OrderBy(n => n));
            var knock = App.GetDBProvider().OnGetAllRecords().Result.Single(s => s.filename == "Door knock.wav");
            Assert.Equal(("12", "3", "knock twice"), (knock.scene, knock.take, knock.notes));
        }
    }
}
