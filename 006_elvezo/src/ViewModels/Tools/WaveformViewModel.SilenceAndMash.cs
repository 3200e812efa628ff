using Avalonia;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Services;
using System;
using System.Threading.Tasks;
using Un4seen.Bass;
using LogEventType = elvezo.Helper.LogEventType;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Leading and trailing silence of a file as decoded byte offsets (X start, Y end); (-1, -1) when the
        /// stream can't be made. With bSkip the start is applied to playback (SkipSilence).
        /// </summary>
        public Point GetSilence(string file, int threshold, bool bSkip)
        {
            // 50000 16-bit samples: both reads below stay within this size in bytes / 2.
            short[] data = new short[50000];
            long n = 0;
            int stream = 0;
            long position = 0;
            double x = -1, y = -1;
            try
            {
                stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (stream == 0)
                {
                    Utils.LogWrite(LogEventType.Error, string.Format("GetSilenceLength: Couldn't create BASS stream (error = %{0})", Bass.BASS_ErrorGetCode()));
                    return new Point(x, y);
                }

                while (Bass.BASS_ChannelIsActive(stream) != BASSActive.BASS_ACTIVE_STOPPED)
                {
                    int bytes = Bass.BASS_ChannelGetData(stream, data, 20000);
                    bytes /= sizeof(short);
                    int i = 0;
                    while (i < bytes && Math.Abs(data[i]) <= threshold)
                        i++;
                    // n counts bytes, not samples.
                    n += (i * sizeof(short));
                    if (i < bytes)
                    {
                        // Walks back from the first loud sample while samples stay above a quarter of the threshold.
                        while (i > 0 && Math.Abs(data[i]) > (threshold / 4))
                        {
                            --i;
                            n -= sizeof(short);
                        }
                        break;
                    }
                }

                x = n;
                position = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_END);
                // Steps back from the end in 100000-byte blocks until one holds sound above half the threshold.
                while (position > n)
                {
                    position = position < 100000 ? 0 : position - 100000;
                    Bass.BASS_ChannelSetPosition(stream, position);
                    int bytes = Bass.BASS_ChannelGetData(stream, data, 100000);
                    bytes /= sizeof(short);
                    int i = bytes;
                    while (i > 0 && Math.Abs(data[i - 1]) <= (threshold / 2))
                        --i;
                    if (i > 0)
                    {
                        n = position + (i * sizeof(short));
                        break;
                    }
                }
                y = n;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetSilence:" + ex.Message);
            }
            finally
            {
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
            }

            if (bSkip)
                SkipSilence((long)x, (long)y);
            return new Point(x, y);
        }

        /// <summary>
        /// Places the silence start/end markers of the selected sound; len is the decoded byte length of the
        /// view (the zoom range when zoomed). Shown only with Skip Silence on and no playback-region in-marker.
        /// </summary>
        public void DrawSilence(bool zoomed, long len, bool bSkip)
        {
            IsmrkStartVisible = false;
            IsmrkEndVisible = false;
            SoundViewModel selrow = MainWindowViewModel.Instance.SelectedSound;
            if (!IsSkipSilenceEnabled || mrkInVisible || selrow == null || GetGrdWaveformWidth == null)
                return;
            // does the file need to be wave file
            if (!Utils.isUnCompressedFile(selrow.filename) || selrow.sFullPath.StartsWith("http"))
                return;

            // Points in bytes
            Point pointFiltered = GetSilence(selrow.sFullPath, 800, bSkip);
            long sIn = (long)pointFiltered.X;
            long sOut = (long)pointFiltered.Y;

            double width = GetGrdWaveformWidth();
            if (zoomed)
                len = _zoomEndBytes - _zoomStartBytes;
            // Bytes per pixel; when zoomed the markers are put at their actual position.
            double sec_px = (double)len / width;
            double zoomedBytesIn = zoomed ? Math.Round(_zoomStartBytes / sec_px) : 0;
            double mkrStart = Math.Round(sIn / sec_px) - zoomedBytesIn;
            double mkrEnd = Math.Round(sOut / sec_px) - zoomedBytesIn;
            mrkStartMargin = new Thickness(mkrStart, 0, 0, 0);
            mrkEndMargin = new Thickness(mkrEnd - 15, 0, 0, 0);
            IsmrkStartVisible = true;
            // The end marker is left out at the tail end (too small to click), for short sounds and when it
            // would bleed over the edge of the window.
            if (sOut - sIn > 55000 && sOut > 100000 && mkrEnd + 2 < width)
                IsmrkEndVisible = true;
            else
                mrkEndTime = -1;
        }

        /// <summary>
        /// Mash &amp; Replace from the command: runs the split-file Mash &amp; Replace on the UI thread.
        /// </summary>
        public Task MashAndReplaceAsync()
        {
            return Dispatcher.UIThread.InvokeAsync(() => MainWindowViewModel.Instance.MashAndReplace()).GetTask();
        }
    }
}
