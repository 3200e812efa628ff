/*
 * Declares P/Invoke bindings to the BASSmix add-on in libbassmix.dylib, together with its flag and
 * config values as static fields. Handles are plain ints, and levels and matrices are passed as
 * raw pointers, so callers marshal those buffers themselves. BASS_Mixer_ChannelGetData passes the
 * caller's float array marshalled in and out, so the native side fills that array; the ref
 * reference itself is never replaced.
 */
using System;

namespace elvezo.Services
{
    public class bassmix
    {
        #region // Methods

        /// <summary>
        /// The library is loaded by its macOS .dylib file name. The ANSI char set has no effect
        /// here, because no declared parameter is a string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int BASS_Mixer_GetVersion();
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int BASS_Mixer_StreamCreate(int freq, int chans, int flags);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_StreamAddChannel(int handle, int channel, int flags);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_ChannelRemove(int handle);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_ChannelSetPosition(int handle, long pos, int mode);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_ChannelPlay(int handle);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_ChannelGetLevelEx(int handle, IntPtr levels, float length, int flags);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern IntPtr BASS_Mixer_ChannelGetLevel(int handle, float length, int flags);
        public static int BASS_Mixer_ChannelGetData(int handle, ref float[] buffer, int length)
        {
            return BASS_Mixer_ChannelGetDataNative(handle, buffer, length);
        }
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", EntryPoint = "BASS_Mixer_ChannelGetData", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int BASS_Mixer_ChannelGetDataNative(int handle, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] float[] buffer, int length);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool BASS_Mixer_ChannelSetMatrix(int handle, IntPtr matrix);
        [System.Runtime.InteropServices.DllImport("libbassmix.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern long BASS_Mixer_ChannelGetPosition(int handle, int mode);
        #endregion

        #region // Fields
        /// <summary>
        /// These are mutable statics, not constants, so each use reads the current value. Several
        /// share a bit: BASS_MIXER_RESUME and BASS_MIXER_CHAN_ABSOLUTE are both 4096, and
        /// BASS_MIXER_END and BASS_MIXER_CHAN_MATRIX are both 65536, so the meaning depends on
        /// which call receives the flag.
        /// </summary>
        public static int BASS_MIXER_END = 65536;
        public static int BASS_MIXER_NONSTOP = 131072;
        public static int BASS_MIXER_RESUME = 4096;
        public static int BASS_MIXER_POSEX = 8192;
        public static int BASS_MIXER_CHAN_ABSOLUTE = 4096;
        public static int BASS_MIXER_CHAN_BUFFER = 8192;
        public static int BASS_MIXER_CHAN_LIMIT = 16384;
        public static int BASS_MIXER_CHAN_MATRIX = 65536;
        public static int BASS_MIXER_CHAN_PAUSE = 131072;
        public static int BASS_MIXER_CHAN_DOWNMIX = 4194304;
        public static int BASS_MIXER_CHAN_NORAMPIN = 8388608;
        /// <summary>
        /// The unprefixed names alias the CHAN_ forms. Static initializers run in textual order, so
        /// these pick up the values assigned just above.
        /// </summary>
        public static int BASS_MIXER_BUFFER = BASS_MIXER_CHAN_BUFFER;
        public static int BASS_MIXER_LIMIT = BASS_MIXER_CHAN_LIMIT;
        public static int BASS_MIXER_MATRIX = BASS_MIXER_CHAN_MATRIX;
        public static int BASS_MIXER_PAUSE = BASS_MIXER_CHAN_PAUSE;
        public static int BASS_MIXER_DOWNMIX = BASS_MIXER_CHAN_DOWNMIX;
        public static int BASS_MIXER_NORAMPIN = BASS_MIXER_CHAN_NORAMPIN;
        public static int BASS_CONFIG_MIXER_BUFFER = 67073;
        public static int BASS_CONFIG_MIXER_POSEX = 67074;
        public static int BASS_CONFIG_SPLIT_BUFFER = 67088;
        #endregion
    }
}
