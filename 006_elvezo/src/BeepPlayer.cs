/*
 * Plays a named notification sound through the BASS audio library. It returns without sound when
 * system sounds are turned off in options, when a ProcessViewModel is the active dockable in the
 * details dock, or while a download is running. Before playing, it pauses the shared SoundPlayer
 * and clears its matrix. When the default notify sound option is on, the AppKit system beep plays
 * instead of a file. Otherwise the wav is loaded as a sample, played on a channel at the
 * configured volume, and a one-shot timer set to the clip's length frees the channel and sample.
 * Any exception is caught and written to the console.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Un4seen.Bass;

namespace elvezo
{
    public static class BeepPlayer
    {
        /// <summary>
        /// Set to true when a clip starts, and back to false by the timer callback once the clip's
        /// length has elapsed.
        /// </summary>
        private static bool isPlaying;

        /// <summary>
        /// Windows multimedia PlaySound entry point; SetLastError lets a caller read the Win32
        /// error after a failed call.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
        private static extern bool PlaySound(string pszSound, nint hmod, SoundFlags fdwSound);

        /// <summary>
        /// Bound by the AppKit framework's absolute path, which exists only on macOS; NSBeep plays
        /// the user's alert sound.
        /// </summary>
        [DllImport("/System/Library/Frameworks/AppKit.framework/AppKit", EntryPoint = "NSBeep")]
        private static extern void NSBeep();

        static BeepPlayer()
        {
            isPlaying = false;
        }

        /// <summary>
        /// path is a bare sound name: "done" resolves to Assets/Sounds/done.wav under the app's
        /// local path.
        /// </summary>
        public static void Play(string path)
        {
            if (!elvezoOptions.Instance.PersonalizeOption.IsSystemSoundActive)
            {
                return;
            }

            // no sounds while the process panel is active
            ProcessViewModel? processView = null;
            if (elvezoFactory.Instance.DetailsDock != null)
            {
                processView = elvezoFactory.Instance.DetailsDock.ActiveDockable as ProcessViewModel;
            }
            if (processView != null)
            {
                return;
            }

            if (MainWindowViewModel.Instance.isDownloading)
            {
                return;
            }

            try
            {
                if (SoundPlayer.Instance != null)
                {
                    // Pausing the shared player keeps the notification from sounding over whatever
                    // it was playing.
                    SoundPlayer.Instance.Pause();
                }

                if (elvezoOptions.Instance.PersonalizeOption.IsDefaultNotifySound)
                {
                    NSBeep();
                    Console.WriteLine("Played system beep on macOS");
                    return;
                }

                // AutoReset is false, so Elapsed fires once and the cleanup runs a single time.
                Timer timer = new Timer();
                timer.AutoReset = false;

                SoundPlayer.Instance.UpdateMatrix("", null);

                // The Volume option is a percentage, while BASS expects 0 to 1; for example, 75
                // becomes 0.75.
                float fVolume = (float)elvezoOptions.Instance.PersonalizeOption.Volume / 100f;
                string strFile = Path.Combine(Utils.GetAppLocalPath(), "Assets", "Sounds", string.Format("{0}.wav", path));

                // Offset 0 and length 0 load the whole file; the max argument of 1 allows one
                // playback of the sample at a time.
                int sample = Bass.BASS_SampleLoad(strFile, 0L, 0, 1, BASSFlag.BASS_DEFAULT);
                int channel = Bass.BASS_SampleGetChannel(sample, BASSFlag.BASS_DEFAULT);
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, fVolume);

                bool bPlaying = Bass.BASS_ChannelPlay(channel, false);
                BASSError error = Bass.BASS_ErrorGetCode();
                // The channel length in bytes is converted to seconds; a 1.5 s clip later gives a
                // 1500 ms timer.
                double dLength = Bass.BASS_ChannelBytes2Seconds(channel, Bass.BASS_ChannelGetLength(channel));

                // output was stopped, start it and retry
                if (error == BASSError.BASS_ERROR_START)
                {
                    // BASS_ERROR_START means the output device was stopped, so it is started and
                    // the play call is repeated once.
                    Bass.BASS_Start();
                    bPlaying = Bass.BASS_ChannelPlay(channel, false);
                }

                if (bPlaying)
                {
                    isPlaying = true;
                    // Elapsed.Interval is in milliseconds, hence the factor of 1000.
                    timer.Interval = dLength * 1000d;
                    timer.Elapsed += (s, e) =>
                    {
                        isPlaying = false;
                        Bass.BASS_StreamFree(channel);
                        Bass.BASS_SampleFree(sample);
                    };
                    timer.Start();
                }
                else
                {
                    // No timer will run on this path, so the sample is released here.
                    Bass.BASS_SampleFree(sample);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in BeepPlayer.Play: " + ex.Message);
            }
        }
    }
}
