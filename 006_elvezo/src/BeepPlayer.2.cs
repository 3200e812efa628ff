/*
 * Plays a named notification sound unless system sounds are turned off, a ProcessViewModel is the
 * active item in the details dock, or a download is in progress. It first pauses the shared
 * SoundPlayer. If the default notify sound option is on, it calls the native AppKit beep.
 * Otherwise it loads Assets/Sounds/{path}.wav as a BASS sample and plays it at the configured
 * volume. A one-shot timer set to the sample's length then clears isPlaying and frees the BASS
 * handles. Any exception is caught and written to the console.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using elvezo.ViewModels;
using Dock.Model.Mvvm.Core;

namespace elvezo
{
    public static class BeepPlayer
    {
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(string pszSound, nint hmod, SoundFlags fdwSound);

        /// <summary>
        /// P/Invoke targets are resolved on their first call, so loading this class does not itself
        /// need the AppKit framework to be present.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/AppKit.framework/AppKit")]
        private static extern void NSBeep();

        /// <summary>
        /// Set to true when a BASS sample starts playing, and set back to false by the timer once
        /// the sample's playback length has passed.
        /// </summary>
        private static bool isPlaying = false;

        public static void Play(string path)
        {
            // Returns before any audio work when the user has turned system sounds off.
            if (!elvezoOptions.Instance.PersonalizeOption.IsSystemSoundActive)
                return;

            ProcessViewModel? processViewModel = null;
            if (elvezoFactory.Instance.DetailsDock != null)
            {
                processViewModel = ((DockBase)elvezoFactory.Instance.DetailsDock).ActiveDockable as ProcessViewModel;
            }

            // The sound is suppressed while a ProcessViewModel is the active dockable. When
            // DetailsDock is null this check is skipped.
            if (processViewModel != null)
                return;
            
            if(MainWindowViewModel.Instance.isDownloading)
                return;

            try
            {
                if (elvezo.Services.SoundPlayer.Instance != null)
                    elvezo.Services.SoundPlayer.Instance.Pause();

                // With the default notify sound option on, the native macOS beep is used instead
                // of the wav file, and the method returns without calling BASS at all.
                if (elvezoOptions.Instance.PersonalizeOption.IsDefaultNotifySound)
                {
                    string xSelPath = elvezo.Helper.Utils.GetAppLocalPath();
                    string xPath = Path.Combine(xSelPath, "Assets", "Sounds", "Notify01.wav");
                    
                    // macOS: use native system beep
                    NSBeep();
                    System.Console.WriteLine("Played system beep on macOS");
                    return;
                }

                // AutoReset is false, so Elapsed fires only once, after the interval that is set
                // from the sample length.
                Timer aTimer = new Timer();
                aTimer.AutoReset = false;
                // Looks for the first output device flagged as the default. idx stays -1 if no
                // device has that flag.
                Un4seen.Bass.BASS_DEVICEINFO[] list = Un4seen.Bass.Bass.BASS_GetDeviceInfos();
                int idx = -1;
                for (int i = 0; i < list.Count(); ++i)
                {
                    if (list[i].IsDefault)
                    {
                        idx = i;
                        break;
                    }
                }

                elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);

                // Multiplying by 1.0f makes this a float division, so a Volume of 75 gives 0.75
                // rather than the integer result 0.
                float nVol = (elvezoOptions.Instance.PersonalizeOption.Volume * 1.0f) / 100;

                string strPath = elvezo.Helper.Utils.GetAppLocalPath();
                // path is a base name without extension: "Beep" resolves to Assets/Sounds/Beep.wav
                // under the app's local path.
                string strPath2 = Path.Combine(strPath, "Assets", "Sounds", $"{path}.wav");

                // Offset 0 and length 0 load the whole file, and max 1 allows one simultaneous
                // playback of the sample.
                int stream = Un4seen.Bass.Bass.BASS_SampleLoad(strPath2, 0, 0, 1, 0);
                int channel = Un4seen.Bass.Bass.BASS_SampleGetChannel(stream, 0);

                bool result = Un4seen.Bass.Bass.BASS_ChannelSetAttribute(channel, Un4seen.Bass.BASSAttribute.BASS_ATTRIB_VOL, nVol);
                bool success = Un4seen.Bass.Bass.BASS_ChannelPlay(channel, false);
                Un4seen.Bass.BASSError err = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                long length = Un4seen.Bass.Bass.BASS_ChannelGetLength(channel);
                double playbackSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(channel, length);

                // BASS_ERROR_START means the output was not started. BASS_Start starts it, and
                // playback is retried once.
                if (err == Un4seen.Bass.BASSError.BASS_ERROR_START)
                {
                    bool idsBool = Un4seen.Bass.Bass.BASS_Start();
                    success = Un4seen.Bass.Bass.BASS_ChannelPlay(channel, false);
                }

                if (success)
                {
                    isPlaying = true;
                    // The length is converted from seconds to milliseconds, so a 1.5 s sample
                    // frees its handles after 1500 ms.
                    aTimer.Interval = playbackSeconds * 1000;
                    aTimer.Elapsed += (s, e) =>
                    {
                        isPlaying = false;
                        Un4seen.Bass.Bass.BASS_StreamFree(channel);
                        Un4seen.Bass.Bass.BASS_SampleFree(stream);
                    };
                    aTimer.Start();
                }
                else
                {
                    // No timer is started when playback fails, so the sample is freed here
                    // instead.
                    Un4seen.Bass.Bass.BASS_SampleFree(stream);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error in BeepPlayer.Play: " + ex.Message);
            }
        }
    }
}
