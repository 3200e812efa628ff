/*
 * Binds MIDI input from the BASS MIDI add-on and adds managed helpers for raw messages.
 * BASS_MIDI_InInit registers a MIDIINPROC for a device and BASS_MIDI_InStart starts it. Each
 * message then arrives as a native buffer that must be copied into a byte array. ParseMidiMessage
 * splits that array, and IsNoteOn or IsNoteOff classify the result.
 */
using System;
using System.Runtime.InteropServices;

namespace elvezo.Services;

public class bassmidi
{
    public const int MIDI_EVENT_NOTE = 1;
    public const int MIDI_EVENT_NOTEON = 0x90;
    public const int MIDI_EVENT_NOTEOFF = 0x80;

    public struct BASS_MIDI_DEVICEINFO
    {
        public IntPtr name;
        public int id;
        public int flags;
    }

    /// <summary>
    /// Keep the delegate given to BASS_MIDI_InInit referenced until BASS_MIDI_InFree, since native
    /// code keeps calling it.
    /// </summary>
    public delegate void MIDIINPROC(int device, double time, IntPtr buffer, int length, IntPtr user);

    [DllImport("libbassmidi.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_MIDI_InGetDeviceInfo")]
    public static extern bool BASS_MIDI_InGetDeviceInfo(int device, ref BASS_MIDI_DEVICEINFO info);

    [DllImport("libbassmidi.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_MIDI_InInit")]
    public static extern bool BASS_MIDI_InInit(int device, MIDIINPROC proc, IntPtr user);

    [DllImport("libbassmidi.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_MIDI_InStart")]
    public static extern bool BASS_MIDI_InStart(int device);

    [DllImport("libbassmidi.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_MIDI_InStop")]
    public static extern bool BASS_MIDI_InStop(int device);

    [DllImport("libbassmidi.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_MIDI_InFree")]
    public static extern bool BASS_MIDI_InFree(int device);

    /// <summary>
    /// Returns an empty string instead of null when there is no name pointer.
    /// </summary>
    public static string GetDeviceName(BASS_MIDI_DEVICEINFO info)
    {
        if (info.name == IntPtr.Zero) return string.Empty;
        return Marshal.PtrToStringAnsi(info.name) ?? string.Empty;
    }

    /// <summary>
    /// Missing bytes come back as 0, so a one-byte message yields note 0 and velocity 0. A null
    /// array throws NullReferenceException.
    /// </summary>
    public static void ParseMidiMessage(byte[] data, out byte status, out byte note, out byte velocity)
    {
        status = data.Length > 0 ? data[0] : (byte)0;
        note = data.Length > 1 ? data[1] : (byte)0;
        velocity = data.Length > 2 ? data[2] : (byte)0;
    }

    public static bool IsNoteOn(byte status, byte velocity)
    {
        // Masking drops the MIDI channel in the low four bits, e.g. 0x93 & 0xF0 = 0x90, a note-on
        // for channel 3 counted from 0.
        return (status & 0xF0) == MIDI_EVENT_NOTEON && velocity > 0;
    }

    public static bool IsNoteOff(byte status, byte velocity)
    {
        // A note-on with velocity 0 counts as note-off, so status 0x90 with velocity 0 returns
        // true here and false from IsNoteOn.
        return (status & 0xF0) == MIDI_EVENT_NOTEOFF || ((status & 0xF0) == MIDI_EVENT_NOTEON && velocity == 0);
    }
}
