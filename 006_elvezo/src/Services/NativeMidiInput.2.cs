using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using elvezo.Helper;

namespace elvezo.Services
{
    /// <summary>
    /// Native macOS MIDI input using direct CoreMIDI P/Invoke.
    /// No NuGet dependencies — links directly against the macOS CoreMIDI framework.
    /// </summary>
    public static class NativeMidiInput
    {
        /// <summary>
        /// CoreFoundation's UTF-8 encoding identifier, used both when creating CFStrings and when
        /// copying them back into a buffer.
        /// </summary>
        private const uint kCFStringEncodingUTF8 = 0x08000100u; // 134217984

        // --- CoreFoundation P/Invoke ---

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
            EntryPoint = "CFStringCreateWithCString")]
        private static extern CFStringRef CFStringCreateWithCString(
            IntPtr alloc, string cStr, uint encoding);

        /// <summary>
        /// Every CFString from CFStringCreateWithCString or MIDIObjectGetStringProperty is owned
        /// here and must be released exactly once on every path.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
            EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr cf);

        // --- CoreMIDI P/Invoke ---

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIClientCreate")]
        private static extern int MIDIClientCreate(
            CFStringRef name, IntPtr notifyProc, IntPtr notifyRefCon, out MIDIClientRef outClient);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIClientDispose")]
        private static extern int MIDIClientDispose(MIDIClientRef client);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIInputPortCreate")]
        private static extern int MIDIInputPortCreate(
            MIDIClientRef client, CFStringRef portName, MIDIReadProc readProc,
            IntPtr refCon, out MIDIPortRef outPort);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIPortDispose")]
        private static extern int MIDIPortDispose(MIDIPortRef port);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIPortConnectSource")]
        private static extern int MIDIPortConnectSource(
            MIDIPortRef port, MIDIEndpointRef source, IntPtr connRefCon);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIPortDisconnectSource")]
        private static extern int MIDIPortDisconnectSource(
            MIDIPortRef port, MIDIEndpointRef source);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIGetNumberOfSources")]
        private static extern int MIDIGetNumberOfSources();

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIGetSource")]
        private static extern MIDIEndpointRef MIDIGetSource(int sourceIndex0);

        [DllImport("/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI",
            EntryPoint = "MIDIObjectGetStringProperty")]
        private static extern int MIDIObjectGetStringProperty(
            MIDIEndpointRef obj, CFStringRef propertyID, out CFStringRef str);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
            EntryPoint = "CFStringGetCString")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CFStringGetCString(
            CFStringRef theString, IntPtr buffer, long bufferSize, uint encoding);

        private const int kMIDIPropertyName = 1851878757; // 'name'

        // --- Opaque handle types ---
        private struct CFStringRef { public IntPtr Value; }
        /// <summary>
        /// Each handle struct holds one pointer, so it marshals like the raw pointer the native
        /// call expects, while client, port and endpoint handles cannot be passed in each other's
        /// place.
        /// </summary>
        private struct MIDIClientRef { public IntPtr Value; }
        private struct MIDIPortRef { public IntPtr Value; }
        private struct MIDIEndpointRef { public IntPtr Value; }

        // --- MIDI packet structs (for parsing received data) ---
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct MIDIPacket
        {
            /// <summary>
            /// With Pack = 1 the layout is TimeStamp at offset 0, Length at offset 8 and Data at
            /// offset 10, the same offsets the read handler in Init uses.
            /// </summary>
            public ulong TimeStamp;
            public ushort Length;
            public fixed byte Data[256]; // fixed-size array of bytes
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct MIDIPacketList
        {
            /// <summary>
            /// A 4-byte count, so the first packet begins at offset 4 of the list.
            /// </summary>
            public uint NumPackets;
            public MIDIPacket Packet; // first packet; rest follow in memory
        }

        /// <summary>
        /// CoreMIDI calls this through a native function pointer made from the delegate, so the
        /// delegate must stay referenced for as long as the port exists.
        /// </summary>
        private delegate void MIDIReadProc(IntPtr pktlist, IntPtr readProcRefCon, IntPtr srcConnRefCon);

        /// <summary>
        /// Receives the source index given to Init and the bytes of one packet; length always
        /// equals midiData.Length.
        /// </summary>
        public delegate void MidiInCallback(int device, byte[] midiData, int length);

        // --- Tracking maps ---
        private static Dictionary<int, MIDIPortRef> _activePorts = new();
        /// <summary>
        /// All three maps are keyed by the source index passed to Init and are filled together in
        /// Init and emptied together in Free.
        /// </summary>
        private static Dictionary<int, MIDIEndpointRef> _activeEndpoints = new();
        /// <summary>
        /// Holding the read delegate here is the only managed reference to it once Init returns;
        /// without it the collector could free the thunk CoreMIDI still calls.
        /// </summary>
        private static Dictionary<int, MIDIReadProc> _callbacks = new();

        // =====================================================================
        //  Public API
        // =====================================================================

        // MIDIClient is needed to create ports. Create once, keep it alive.
        private static MIDIClientRef _midiClient = new MIDIClientRef();

        // --- Helper: CFString from managed string ---
        private static CFStringRef CFString(string s) =>
            CFStringCreateWithCString(IntPtr.Zero, s, kCFStringEncodingUTF8);

        // --- Device name from index ---
        public static string GetDeviceName(int deviceIndex)
        {
            // An index outside 0..GetDeviceCount()-1 gives a null endpoint, which returns an empty
            // string rather than the generic name.
            var src = MIDIGetSource(deviceIndex);
            if (src.Value == IntPtr.Zero)
                return string.Empty;

            // Released on all three paths below: success, failed conversion and failed property
            // lookup.
            var propNameKey = CFString("name");
            if (MIDIObjectGetStringProperty(src, propNameKey, out var nameRef) == 0)
            {
                // 256 bytes including the terminator; if the name does not fit, CFStringGetCString
                // returns false and the generic name is returned instead, e.g. "MIDI Device 3".
                var buf = Marshal.AllocHGlobal(256);
                if (CFStringGetCString(nameRef, buf, 256, kCFStringEncodingUTF8))
                {
                    var result = Marshal.PtrToStringAnsi(buf) ?? string.Empty;
                    Marshal.FreeHGlobal(buf);
                    CFRelease(nameRef.Value);
                    CFRelease(propNameKey.Value);
                    return result;
                }
                Marshal.FreeHGlobal(buf);
                CFRelease(nameRef.Value);
            }

            CFRelease(propNameKey.Value);
            return $"MIDI Device {deviceIndex}";
        }

        // --- Create client lazily ---
        private static bool EnsureMIDIClient()
        {
            // One client serves every port; only a nonzero handle skips creation, so a failed
            // attempt is retried on the next Init.
            if (_midiClient.Value != IntPtr.Zero) return true;

            var clientName = CFString("ElveZo MIDI Input");
            // No notify proc is registered, so device additions and removals are not reported;
            // indices are only as current as the moment they are read.
            var status = MIDIClientCreate(clientName, IntPtr.Zero, IntPtr.Zero, out _midiClient);
            CFRelease(clientName.Value);
            return status == 0;
        }

        // --- Init / Open ---
        public static bool Init(int device, MidiInCallback callback)
        {
            // Create per-call refs (captured by closures)
            var _callback = callback;
            // Locals captured by the lambda give each port's handler its own device index and
            // callback.
            var _device = device;

            if (!EnsureMIDIClient()) return false;

            var source = MIDIGetSource(_device);
            if (source.Value == IntPtr.Zero) return false;

            // Create port with closure that has access to _callback and _device
            var handler = new MIDIReadProc((pktlist, refCon, srcConnRefCon) =>
            {
                // Packets are walked by byte offset: count at 0, first packet at 4, its length at
                // p+8, its data at p+10, next packet at p+10+len (rounded up to 4 on ARM64). Two
                // 3-byte packets: data at 14..16, second packet at 17 (20 on ARM64).
                int numPackets = Marshal.ReadInt32(pktlist, 0);
                IntPtr p = IntPtr.Add(pktlist, 4); // first packet

                for (int i = 0; i < numPackets; i++)
                {
                    // Read packet length at p+8 (after 8-byte TimeStamp)
                    ushort len = (ushort)Marshal.ReadInt16(p, 8);

                    // Data starts at p+10
                    byte[] midiData = new byte[len];
                    // Copied into a fresh array because the packet list is only valid during this
                    // callback.
                    Marshal.Copy(IntPtr.Add(p, 10), midiData, 0, len);

                    _callback?.Invoke(_device, midiData, midiData.Length);

                    // Next packet: move by 10 + len bytes
                    p = IntPtr.Add(p, 10 + len);
                    if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                        p = new IntPtr((p.ToInt64() + 3) & ~3L);
                }
            });

            var portName = CFString($"Input Port {device}");
            MIDIPortRef port;

            int status = MIDIInputPortCreate(_midiClient, portName, handler, IntPtr.Zero, out port);
            CFRelease(portName.Value);
            if (status != 0) return false;

            // Connect to source
            status = MIDIPortConnectSource(port, source, IntPtr.Zero);
            // Disposing the port on a failed connect leaves nothing behind, and the maps are never
            // touched.
            if (status != 0)
            {
                MIDIPortDispose(port);
                return false;
            }

            // Entries are recorded only after both create and connect succeed, so Start, Stop and
            // Free see only connected devices.
            if (_activePorts.ContainsKey(device)) Free(device);
            _activePorts[device] = port;
            _activeEndpoints[device] = source;
            // Store the callback in a dictionary so it's not GC'd
            _callbacks[device] = handler;

            return true;
        }

        // --- Start reconnects the source, so input resumes after Stop ---
        public static bool Start(int device)
        {
            if (!_activePorts.ContainsKey(device)) return false;

            MIDIPortDisconnectSource(_activePorts[device], _activeEndpoints[device]);
            return MIDIPortConnectSource(_activePorts[device], _activeEndpoints[device], IntPtr.Zero) == 0;
        }

        // --- Disconnect source ---
        public static bool Stop(int device)
        {
            if (!_activePorts.ContainsKey(device)) return false;

            // Disconnecting keeps the port and its delegate, so Start can reconnect it and the
            // same device can still be passed to Free later.
            MIDIPortDisconnectSource(_activePorts[device], _activeEndpoints[device]);
            return true;
        }

        // --- Clean up port ---
        public static bool Free(int device)
        {
            if (!_activePorts.ContainsKey(device)) return false;

            // Order matters: disconnect, dispose the port, and only then drop the delegate, so
            // CoreMIDI no longer holds its pointer when it becomes collectable.
            Stop(device);
            MIDIPortDispose(_activePorts[device]);

            _activePorts.Remove(device);
            _activeEndpoints.Remove(device);
            _callbacks.Remove(device);
            return true;
        }

        // --- Device count ---
        public static int GetDeviceCount() => MIDIGetNumberOfSources();
    }
}
