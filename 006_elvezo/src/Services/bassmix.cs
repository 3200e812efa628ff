using System;
using System.Runtime.InteropServices;

namespace elvezo.Services
{
    /// <summary>
    /// P/Invoke declarations for libbassmix.dylib; every call fails to load if that library cannot
    /// be resolved at runtime.
    /// </summary>
    public class bassmix
    {
        // BASS mixer flags
        public static int BASS_MIXER_END = 0x10000;
        /// <summary>
        /// Stream-creation flags and channel-add flags reuse the same bits: NONSTOP equals
        /// CHAN_PAUSE, END equals CHAN_MATRIX, RESUME equals CHAN_ABSOLUTE, POSEX equals
        /// CHAN_BUFFER.
        /// </summary>
        public static int BASS_MIXER_NONSTOP = 0x20000;
        public static int BASS_MIXER_RESUME = 0x1000;
        public static int BASS_MIXER_POSEX = 0x2000;
        /// <summary>
        /// Pass each flag only to the call it belongs to, because the same bit means something else
        /// elsewhere.
        /// </summary>
        public static int BASS_MIXER_CHAN_PAUSE = 0x20000;    // pause connected channel
        public static int BASS_MIXER_CHAN_NORAMPIN = 0x800000; // don't ramp-in connected channel
        public static int BASS_MIXER_CHAN_DOWNMIX = 0x400000;  // downmix connected channel
        public static int BASS_MIXER_CHAN_BUFFER = 0x2000;    // buffer connected channel
        public static int BASS_MIXER_CHAN_LIMIT = 0x4000;
        public static int BASS_MIXER_CHAN_MATRIX = 0x10000;   // matrix mixing
        public static int BASS_MIXER_CHAN_ABSOLUTE = 0x1000;
        /// <summary>
        /// Aliases without the CHAN_ prefix carry identical values, so either name sets the same
        /// bit.
        /// </summary>
        public static int BASS_MIXER_NORAMPIN = BASS_MIXER_CHAN_NORAMPIN;
        public static int BASS_MIXER_DOWNMIX = BASS_MIXER_CHAN_DOWNMIX;
        public static int BASS_MIXER_BUFFER = BASS_MIXER_CHAN_BUFFER;
        public static int BASS_MIXER_LIMIT = BASS_MIXER_CHAN_LIMIT;
        public static int BASS_MIXER_MATRIX = BASS_MIXER_CHAN_MATRIX;
        public static int BASS_MIXER_PAUSE = BASS_MIXER_CHAN_PAUSE;

        // BASS mixer config options
        public static int BASS_CONFIG_MIXER_BUFFER = 0x10601; // mixer buffer length
        /// <summary>
        /// These are config option IDs, not flags, so never OR them into a flags argument.
        /// </summary>
        public static int BASS_CONFIG_MIXER_POSEX = 0x10602;  // mixer POSEX
        public static int BASS_CONFIG_SPLIT_BUFFER = 0x10610; // splitter buffer length

        // Get the mixer library version
        [DllImport("libbassmix.dylib",
            CharSet = CharSet.Ansi,
            EntryPoint = "BASS_Mixer_GetVersion")]
        public static extern int BASS_Mixer_GetVersion();

        // Create a mixer stream handle
        [DllImport("libbassmix.dylib",
           CharSet = CharSet.Ansi,
           EntryPoint = "BASS_Mixer_StreamCreate")]
        public static extern int BASS_Mixer_StreamCreate(int freq, int chans, int flags);

        // Add a channel to a mixer
        [DllImport("libbassmix.dylib",
           CharSet = CharSet.Ansi,
           EntryPoint = "BASS_Mixer_StreamAddChannel")]
        public static extern bool BASS_Mixer_StreamAddChannel(int handle, int channel, int flags);

        // Remove a channel from a mixer
        [DllImport("libbassmix.dylib",
           CharSet = CharSet.Ansi,
           EntryPoint = "BASS_Mixer_ChannelRemove")]
        public static extern bool BASS_Mixer_ChannelRemove(int handle);

        // Set playback position of a mixer source
        [DllImport("libbassmix.dylib",
           CharSet = CharSet.Ansi,
           EntryPoint = "BASS_Mixer_ChannelSetPosition")]
        public static extern bool BASS_Mixer_ChannelSetPosition(int handle, long pos, int mode);

        // Start playback of a mixer source
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelPlay")]
        public static extern bool BASS_Mixer_ChannelPlay(int handle);

        // Get channel level of a mixer source
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelGetLevelEx")]
        public static extern bool BASS_Mixer_ChannelGetLevelEx(int handle, IntPtr levels, float length, int flags);

        // Get channel level of a mixer source
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelGetLevel")]
        public static extern IntPtr BASS_Mixer_ChannelGetLevel(int handle, float length, int flags);

        // Get data from a decode/split mixer channel
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelGetData")]
        public static extern int BASS_Mixer_ChannelGetData(int handle, IntPtr buffer, int length);

        // Set matrix mixing of a mixer source
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelSetMatrix")]
        public static extern bool BASS_Mixer_ChannelSetMatrix(int handle, IntPtr matrix);

        // Get playback position of a mixer source
        [DllImport("libbassmix.dylib",
          CharSet = CharSet.Ansi,
          EntryPoint = "BASS_Mixer_ChannelGetPosition")]
        public static extern long BASS_Mixer_ChannelGetPosition(int handle, int mode);
    }
}
