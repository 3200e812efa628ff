using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Utils = elvezo.Helper.Utils;

namespace AppUI.Tests
{
    /// <summary>
    /// Copy to the transfer path as the app runs it for one queued clip: ProcessFileCopyQueue names the output with
    /// NewNameUtil, builds the WriterData, BassWriter renders it on the BASS stand-in at the transfer options' rate and
    /// bit depth,.
    /// </summary>
    public class ExportTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appui-export-" + Guid.NewGuid().ToString("N"));
        private readonly elvezoOptions _options = elvezoOptions.Instance;
        private readonly (string, int, int, int, int) _saved;
        private readonly float _pitch;
        private readonly bool? _pitchMode;

        public ExportTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "out"));
            // The main view as the app shows it (the writer's completion reads its info strip); it stays open.
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            _pitch = PitchSliderViewModel.Instance.sliderPitch;
            _pitchMode = _options.MainOption.IsPitchSliderMode;
            var t = _options.TransfersOption;
            _saved = (_options.InfoStripOption.TransferPath, t.IdxSampleRate, t.IdxBitDepth, t.IdxFileFormat, RenameViewModel.Instance.IdxBase);
        }

        public void Dispose()
        {
            var t = _options.TransfersOption;
            (_options.InfoStripOption.TransferPath, t.IdxSampleRate, t.IdxBitDepth, t.IdxFileFormat, RenameViewModel.Instance.IdxBase) = _saved;
            MainWindowViewModel.Instance.IsTransfering = false;
            PitchSliderViewModel.Instance.UpdateSliderVisualOnly(_pitch);
            _options.MainOption.IsPitchSliderMode = _pitchMode;
            Directory.Delete(_dir, true);
        }

        // 0.5 s of 16-bit mono PCM at 44.1 kHz with a cue point at sample 11025 (a source as the library holds it).
        private string WriteSource()
        {
            const int rate = 44100, frames = rate / 2;
            string path = Path.Combine(_dir, "take_01.wav");
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + frames * 2 + 8 + 28); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(frames * 2);
            for (int i = 0; i < frames; i++)
                w.Write((short)(8000 * Math.Sin(i * 0.05)));
            w.Write("cue "u8.ToArray()); w.Write(28); w.Write(1);
            w.Write(1); w.Write(11025); w.Write("data"u8.ToArray()); w.Write(0); w.Write(0); w.Write(11025);
            return path;
        }

        // The clip as the tag list queues it, copied as the menu's Copy to Transfer Path copies it.
        private string Export(string source)
        {
            var vm = MainWindowViewModel.Instance;
            var tag = new TagModel
            {
                folder = _dir, sFilename = Path.GetFileName(source), sFullPath = source, description = "Door slam",
                sample_rate = 44100, channels = 1, bit_depth = 16, length = 0.5, startSec = -1, endSec = -1, zoomStartBytes = -1, zoomEndBytes = -1
            };
            var transfer = new TransferInfo
            {
                infoBar = Utils.ShowProgressInfoBar(elvezo.Model.Enum.ProgressType.Percentage, "Copy to Transfer Path:", "Transferring file..."),
                filesToTransfer = new Queue<TagModel>(new[] { tag }),
                bFromTagList = true
            };
            transfer.nfilesToTransfer = 1;
            vm.IsTransfering = true;
            vm.ProcessFileCopyQueue(transfer);

            var clock = Stopwatch.StartNew();
            while ((vm.IsTransfering || transfer.writer.IsRunning) && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            Assert.False(vm.IsTransfering, "the transfer did not finish");
            return tag.outputFilename;
        }

        // Channels, rate and bit depth from the fmt chunk, the data chunk's length and the first cue point's sample offset.
        private static (int, int, int, int, int) Format(string path)
        {
            var b = File.ReadAllBytes(path);
            int channels = 0, rate = 0, bits = 0, data = 0, cue = -1;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                    (channels, rate, bits) = (BitConverter.ToInt16(b, p + 10), BitConverter.ToInt32(b, p + 12), BitConverter.ToInt16(b, p + 22));
                else if (id == "data")
                    data = len;
                else if (id == "cue ")
                    cue = BitConverter.ToInt32(b, p + 32);
                p += 8 + len + (len & 1);
            }
            return (channels, rate, bits, data, cue);
        }

        [AvaloniaFact]
        public void A_clip_is_written_at_the_transfer_format_under_its_target_name_and_a_clash_gets_a_new_name()
        {
            string source = WriteSource();
            _options.InfoStripOption.TransferPath = Path.Combine(_dir, "out");
            _options.TransfersOption.IdxSampleRate = 2; // 48 kHz
            _options.TransfersOption.IdxBitDepth = 2;   // 24 bit
            _options.TransfersOption.IdxFileFormat = 0; // WAV
            RenameViewModel.Instance.IdxBase = 1;       // the target is named after the description

            // The pitch slider at the clip's own rate (Hz mode), as when the clip is loaded: no pitch change.
            _options.MainOption.IsPitchSliderMode = false;
            PitchSliderViewModel.Instance.UpdateSliderVisualOnly(44100);
            string first = Export(source);

            Assert.Equal(Path.Combine(_dir, "out", "Door slam.wav"), first);
            var (channels, rate, bits, dataBytes, cue) = Format(first);
            Assert.Equal((1, 48000, 24), (channels, rate, bits));
            // 0.5 s at 48 kHz, 3 bytes a sample; the writer's loop stops once the source position plus the last read
            // reaches the end, a few milliseconds early.
            Assert.InRange(dataBytes, 23000 * 3, 24000 * 3);
            // The source's cue point follows, moved to the output rate.
            Assert.Equal(12000, cue);
            // The same clip again: the existing output stays and the new one gets a unique name.
            string second = Export(source);
            Assert.Equal(Path.Combine(_dir, "out", "Door slam (2).wav"), second);
            Assert.True(File.Exists(first));
            Assert.Equal(new FileInfo(first).Length, new FileInfo(second).Length);
        }

        [AvaloniaFact]
        public void A_prefix_of_an_earlier_renamed_transfer_is_not_added_once_renaming_is_off()
        {
            string source = WriteSource();
            _options.InfoStripOption.TransferPath = Path.Combine(_dir, "out");
            _options.TransfersOption.IdxFileFormat = 0; // WAV
            var rename = RenameViewModel.Instance;
            rename.IdxBase = 1;                         // the target is named after the description
            _options.MainOption.IsPitchSliderMode = false;
            PitchSliderViewModel.Instance.UpdateSliderVisualOnly(44100);
            var saved = (rename.IsEnabled, rename.PreText, rename.IdxPre);
            try
            {
                // Renaming on with the prefix "FX" and the "_" separator, then off again.
                (rename.PreText, rename.IdxPre, rename.IsEnabled) = ("FX", 2, true);
                Assert.Equal(Path.Combine(_dir, "out", "FX_Door slam.wav"), Export(source));
                rename.IsEnabled = false;
                Assert.Equal(Path.Combine(_dir, "out", "Door slam.wav"), Export(source));
            }
            finally
            {
                (rename.IsEnabled, rename.PreText, rename.IdxPre) = saved;
            }
        }
    }
}
