/*
 * Opens CoreMIDI input ports from .NET and turns incoming packets into calls to a managed
 * callback. One lazily created MIDI client is shared by every port. Init makes a port for one
 * source index, connects it and records the port, the endpoint and the read delegate in three
 * dictionaries keyed by that index. Start, Stop and Free act only on indexes found there. The read
 * procedure walks each native packet list by hand, copies out every packet's bytes and passes them
 * to the caller's callback with the device index.
 */
using System;
using System.Collections.Generic;
using elvezo.Helper;
using System.Runtime.InteropServices;


namespace elvezo.Services
{
    /// <summary>
    /// Native macOS CoreMIDI input handler.
    /// Uses MIDIClientCreate + MIDIInputPortCreate + MIDIPortConnectSource for input capture.
    /// </summary>
    public static class NativeMidiInput
    {
        #region Public Types

        /// <summary>
        /// Receives the source index given to Init, a fresh byte array holding one packet's MIDI
        /// bytes, and that array's length.
        /// </summary>
        public delegate void MidiInCallback(int device, byte[] midiData, int length);

        #endregion

        #region CoreMIDI Structures

        [StructLayout(LayoutKind.Sequential)]
        private struct MIDIClientRef { public IntPtr Value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIDIPortRef { public IntPtr Value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIDIEndpointRef { public IntPtr Value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct CFStringRef { public IntPtr Value; }

        /// <summary>
        /// With Pack = 1 this lays out an 8-byte timestamp, a 2-byte length and the data with no
        /// padding between them. The read procedure below uses the same 8 + 2 offsets when it walks
        /// the list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct MIDIPacket
        {
            public ulong TimeStamp;
            public ushort Length;
            public fixed byte Data[256];
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIDIPacketList
        {
            public uint NumPackets;
            public MIDIPacket Packet;
        }

        /// <summary>
        /// Signature CoreMIDI calls with a pointer to the packet list. Both reference-constant
        /// pointers are passed as IntPtr.Zero here, so they carry nothing.
        /// </summary>
        private delegate void MIDIReadProc(IntPtr pktlist, IntPtr readProcRefCon, IntPtr srcConnRefCon);

        #endregion

        #region CoreMIDI Native Imports

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern CFStringRef CFStringCreateWithCString(IntPtr alloc,
            [MarshalAs(UnmanagedType.LPStr)] string cStr, uint encoding);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRelease(IntPtr cf);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIClientCreate(CFStringRef name,
            IntPtr notifyProc, IntPtr notifyRefCon, out MIDIClientRef outClient);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIClientDispose(MIDIClientRef client);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIInputPortCreate(MIDIClientRef client,
            CFStringRef portName, MIDIReadProc readProc, IntPtr refCon, out MIDIPortRef outPort);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIPortDispose(MIDIPortRef port);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIPortConnectSource(MIDIPortRef port,
            MIDIEndpointRef source, IntPtr connRefCon);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIPortDisconnectSource(MIDIPortRef port, MIDIEndpointRef source);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIGetNumberOfSources();

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern MIDIEndpointRef MIDIGetSource(int sourceIndex0);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI")]
        private static extern int MIDIObjectGetStringProperty(MIDIEndpointRef obj, CFStringRef propertyID, out CFStringRef str);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CFStringGetCString(CFStringRef theString,
            IntPtr buffer, long bufferSize, uint encoding);

        #endregion

        #region Constants

        /// <summary>
        /// CoreFoundation's identifier for UTF-8, passed to each string create and convert call in
        /// this class.
        /// </summary>
        private const uint kCFStringEncodingUTF8 = 0x08000100;
        private const int kMIDIPropertyName = 0x6E616D65; // 'name'

        #endregion

        #region Native State

        /// <summary>
        /// Zero until EnsureMIDIClient succeeds. After that every port is created on this one
        /// client.
        /// </summary>
        private static MIDIClientRef _midiClient;
        /// <summary>
        /// Presence of a key in this table is what Start, Stop and Free check before acting on a
        /// device.
        /// </summary>
        private static Dictionary<int, MIDIPortRef> _activePorts = new();
        private static Dictionary<int, MIDIEndpointRef> _activeEndpoints = new();
        /// <summary>
        /// Holding each read delegate here keeps it reachable. Native code calls it through a
        /// marshalled function pointer that stays valid only while the delegate is alive.
        /// </summary>
        private static Dictionary<int, MIDIReadProc> _callbacks = new();

        #endregion

        #region Device Name

        /// <summary>
        /// Gets the display name of a MIDI source device by its 0-based index.
        /// </summary>
        public static string GetDeviceName(int deviceIndex)
        {
            // A null endpoint means no source has this index, and the caller gets an empty string
            // rather than the fallback label.
            var endpoint = MIDIGetSource(deviceIndex);
            if (endpoint.Value == IntPtr.Zero) return string.Empty;

            // The property key is created here and released on every path below, including the one
            // that returns early.
            var propKey = CFStringCreateWithCString(IntPtr.Zero, "name", kCFStringEncodingUTF8);
            if (MIDIObjectGetStringProperty(endpoint, propKey, out var nameRef) == 0)
            {
                // The 256-byte buffer is freed whether or not conversion succeeds. If the name
                // does not fit, CFStringGetCString returns false and the fallback label is used.
                IntPtr namePtr = Marshal.AllocHGlobal(256);
                if (CFStringGetCString(nameRef, namePtr, 256, kCFStringEncodingUTF8))
                {
                    string name = Marshal.PtrToStringAnsi(namePtr) ?? string.Empty;
                    Marshal.FreeHGlobal(namePtr);
                    CFRelease(nameRef.Value);
                    CFRelease(propKey.Value);
                    return name;
                }
                Marshal.FreeHGlobal(namePtr);
                CFRelease(nameRef.Value);
            }
            CFRelease(propKey.Value);
            // Reached when the name property cannot be read or converted. For index 2 this returns
            // "MIDI Device 2".
            return $"MIDI Device {deviceIndex}";
        }

        #endregion

        #region MIDI Client Management

        /// <summary>
        /// Creates the shared client on first use and returns true on later calls. A non-zero
        /// OSStatus from creation gives false, and Init then gives up.
        /// </summary>
        private static bool EnsureMIDIClient()
        {
            if (_midiClient.Value != IntPtr.Zero)
                return true;

            var clientName = CFStringCreateWithCString(IntPtr.Zero, "ElveZo MIDI Input", kCFStringEncodingUTF8);
            int result = MIDIClientCreate(clientName, IntPtr.Zero, IntPtr.Zero, out _midiClient);
            CFRelease(clientName.Value);
            return result == 0;
        }

        #endregion

        #region Initialize / Start / Stop / Free

        /// <summary>
        /// Creates a port for source index device, connects it and registers it, returning true
        /// only if every native call returns 0. If the index already had a port, the old one is
        /// freed after the new one connects.
        /// </summary>
        public static bool Init(int device, MidiInCallback callback)
        {
            int capturedDevice = device;
            MidiInCallback capturedCallback = callback;

            if (!EnsureMIDIClient())
                return false;

            var endpoint = MIDIGetSource(capturedDevice);
            if (endpoint.Value == IntPtr.Zero)
                return false;

            // CoreMIDI calls this on its own thread, so the callback must not assume it runs on
            // the caller's or the UI thread.
            var readProc = new MIDIReadProc((pktlist, refCon, srcRefCon) =>
            {
                try
                {
                    // The packet list starts with a 32-bit packet count, and the first packet
                    // follows it directly.
                    int count = Marshal.ReadInt32(pktlist);
                    IntPtr pktPtr = pktlist + sizeof(int);

                    for (int i = 0; i < count; i++)
                    {
                        // Each packet holds an 8-byte timestamp, then a 16-bit byte count, then
                        // that many data bytes.
                        ushort length = (ushort)Marshal.ReadInt16(pktPtr + sizeof(ulong));
                        var data = new byte[length];
                        if (length > 0)
                            Marshal.Copy(pktPtr + sizeof(ulong) + 2, data, 0, length);

                        // Each packet's bytes go to the callback separately. A list with three
                        // packets gives three calls.
                        capturedCallback(capturedDevice, data, length);
                        pktPtr += sizeof(ulong) + 2 + length;
                        // On Arm64 each packet starts on a 4-byte boundary, so the pointer is
                        // rounded up. Example: an offset of 4 plus 8 + 2 + 3 bytes gives 17, which
                        // rounds to 20.
                        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                            pktPtr = new IntPtr((pktPtr.ToInt64() + 3) & ~3L);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is written to the console rather than rethrown, so it never
                    // crosses back into native code.
                    Console.WriteLine($"[NativeMidiInput] MIDIReadProc exception: {ex.Message}");
                }
            });

            var portName = CFStringCreateWithCString(IntPtr.Zero, $"Input Port {capturedDevice}", kCFStringEncodingUTF8);
            // readProc is passed here and also stored in _callbacks below, so it stays alive for
            // the life of the port.
            int result = MIDIInputPortCreate(_midiClient, portName, readProc, IntPtr.Zero, out var port);
            CFRelease(portName.Value);

            if (result != 0)
                return false;

            // If connecting fails, the new port is disposed at once. Nothing is recorded, and any
            // earlier port for this index is left as it was.
            if (MIDIPortConnectSource(port, endpoint, IntPtr.Zero) != 0)
            {
                MIDIPortDispose(port);
                return false;
            }

            // Free must run before the assignments because it reads the table entries. At that
            // point they still point at the old port and endpoint, which it disconnects and
            // disposes.
            if (_activePorts.ContainsKey(capturedDevice)) Free(capturedDevice);
            _activePorts[capturedDevice] = port;
            _activeEndpoints[capturedDevice] = endpoint;
            _callbacks[capturedDevice] = readProc;
            return true;
        }

        /// <summary>
        /// Input already flows once Init connects. Start reconnects the source of a device that
        /// Init recorded, so input resumes after Stop.
        /// </summary>
        public static bool Start(int device)
        {
            if (!_activePorts.ContainsKey(device))
                return false;
            MIDIPortDisconnectSource(_activePorts[device], _activeEndpoints[device]);
            return MIDIPortConnectSource(_activePorts[device], _activeEndpoints[device], IntPtr.Zero) == 0;
        }

        /// <summary>
        /// Disconnects the source but keeps the port and table entries, so Start can reconnect it
        /// afterwards.
        /// </summary>
        public static bool Stop(int device)
        {
            if (!_activePorts.ContainsKey(device))
                return false;
            MIDIPortDisconnectSource(_activePorts[device], _activeEndpoints[device]);
            return true;
        }

        /// <summary>
        /// Order matters: the source is disconnected, then the port is disposed, then all three
        /// entries are removed. Removing the entries lets the read delegate be collected. An
        /// unknown index returns false.
        /// </summary>
        public static bool Free(int device)
        {
            if (!_activePorts.ContainsKey(device))
                return false;
            Stop(device);
            MIDIPortDispose(_activePorts[device]);
            _activePorts.Remove(device);
            _activeEndpoints.Remove(device);
            _callbacks.Remove(device);
            return true;
        }

        /// <summary>
        /// Valid source indexes for GetDeviceName and Init run from 0 to this count minus one.
        /// </summary>
        public static int GetDeviceCount() => MIDIGetNumberOfSources();

        #endregion
    }
}
