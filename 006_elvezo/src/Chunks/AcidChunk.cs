using System;
using System.Runtime.InteropServices;
using elvezo.Helper;

namespace elvezo.Chunks
{
    /// <summary>
    /// Represents a Sony ACID chunk in a WAV file.
    /// The ACID chunk contains tempo, root note, and other musical metadata.
    /// </summary>
    public class AcidChunk : Chunk
    {
        /// <summary>Bit 1: Root note should be used when transposing (FxRootNote is set)</summary>
        public uint TypeFlags { get; set; }
        /// <summary>MIDI root note (0-127), or 0xFFFF (65535) if root note setting is off</summary>
        public ushort RootNote { get; set; }
        /// <summary>The total number of beats in the file</summary>
        public float NumBeats { get; set; }
        /// <summary>The meter denominator (e.g., 4 for 4/4 time)</summary>
        public ushort MeterDenominator { get; set; }
        /// <summary>The meter numerator (e.g., 4 for 4/4 time)</summary>
        public ushort MeterNumerator { get; set; }
        /// <summary>The tempo</summary>
        public float Tempo { get; set; }

        /// <summary>
        /// Initializes a new instance of the AcidChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public AcidChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Parses the ACID chunk data to extract tempo, root note, and other metadata.
        /// </summary>
        /// <returns>1 if parsing succeeds, 0 on error.</returns>
        public int Parse()
        {
            // Stays 0 unless the tempo field is read, so a chunk missing tempo reports failure
            // even though other fields were set.
            var ret = 0;

            // Validate minimum size: TypeFlags(4) + FxRootNote(2) + Unknown1(2) + NumBeats(4) + Unknown(4) + MeterDenominator(2) + MeterNumerator(2) + Tempo(4) = 24 bytes
            if (len < 24)
            {
                Utils.LogWrite(LogEventType.Warning, $"ACID chunk size less than 24 ({len})");
                return ret; // Error
            }

            // Fields are read little-endian via BitConverter on the host's byte order, in the
            // fixed order of the AcidTag layout.
            var at = 0;

            // TypeFlags – 4 bytes
            TypeFlags = BitConverter.ToUInt32(data, at);
            at += 4;

            // FxRootNote – 2 bytes
            RootNote = BitConverter.ToUInt16(data, at);
            at += 2;

            // relativeUknown – 2 bytes
            at += 2;

            // NumBeats – 4 bytes
            NumBeats = BitConverter.ToSingle(data, at);
            at += 4;

            // relativeUknown – 4 bytes
            at += 4;

            // MeterDenominator – 2 bytes
            MeterDenominator = BitConverter.ToUInt16(data, at);
            at += 2;

            // MeterNumerator – 2 bytes
            MeterNumerator = BitConverter.ToUInt16(data, at);
            at += 2;

            // Tempo – 4 bytes
            if (at + 4 <= len)
            {
                Tempo = BitConverter.ToSingle(data, at);
                ret = 1;

                // Logs the raw four tempo bytes so a surprising float can be traced to its input.
                Utils.DeepLogWrite($"ACID chunk raw parse: offset={at}, len={len}, bytes={BitConverter.ToString(data, at, 4)}, tempo={Tempo}");
            }

            return ret;
        }

        /// <summary>
        /// Gets a value indicating whether the root note is set in the ACID chunk.
        /// Bit 1 of TypeFlags indicates FxRootNote is set.
        /// </summary>
        public bool IsRootNoteSet => (TypeFlags & 0x0002u) != 0;

        /// <summary>
        /// Gets a value indicating whether the audio is one-shot (not looped).
        /// Bit 0 of TypeFlags indicates one-shot mode.
        /// </summary>
        public bool IsOneShot => (TypeFlags & 0x0001u) != 0;

        /// <summary>
        /// Gets a value indicating whether the audio is acidized.
        /// Bit 4 of TypeFlags indicates ACIDized.
        /// </summary>
        public bool IsAcidized => (TypeFlags & 0x0010u) != 0;

        /// <summary>
        /// Returns the MIDI note name (without octave) for a given MIDI note number.
        /// </summary>
        /// <param name="midiNote">MIDI note number (0-127), or 0xFFFF (65535) if no root note</param>
        /// <returns>Note name (e.g., "A#", "C"), or empty string if no root note</returns>
        public static string MidiNoteToName(ushort midiNote)
        {
            // The 0xFFFF test is already covered by the greater-than-127 test; both yield an empty
            // name.
            if (midiNote > 127 || midiNote == 0xFFFF)
                return "";

            string[] noteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // Pitch class repeats every 12 semitones; for example 70 % 12 = 10 gives "A#".
            int noteIndex = midiNote % 12;

            return noteNames[noteIndex];
        }

        /// <summary>
        /// Returns the MIDI note name WITH OCTAVE for a given MIDI note number.
        /// Example: 60 → "C4", 69 → "A4", 70 → "A#4"
        /// </summary>
        /// <param name="midiNote">MIDI note number (0-127), or 0xFFFF (65535) if no root note</param>
        /// <returns>Note name with octave, or empty string if no root note</returns>
        public static string MidiNoteToNameWithOctave(ushort midiNote)
        {
            if (midiNote > 127 || midiNote == 0xFFFF)
                return "";

            string noteName = MidiNoteToName(midiNote);
            // For example 60 / 12 - 1 = 4 gives "C4", and note 0 gives octave -1.
            int octave = (midiNote / 12) - 1;   // MIDI octave where 60 = C4 (common convention)

            return $"{noteName}{octave}";
        }

        /// <summary>
        /// Represents the ACID chunk structure as defined in the Sony ACID specification.
        /// Total size: 24 bytes
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AcidTag
        {
            public fixed byte typeFlags[4];     // Bit flags
            public fixed byte rootNote[2];      // MIDI note number of root note (0xFFFF if not set)
            public fixed byte reserved[2];
            public fixed byte numBeats[4];      // Total number of beats
            public fixed byte unknown[4];
            public fixed byte meterDenom[2];    // Meter denominator
            public fixed byte meterNumer[2];    // Meter numerator
            public fixed byte tempo[4];         // Tempo
        }
    }

    /// <summary>
    /// Represents an AES information data chunk ('AESD') in an AIFF file.
    /// The AES bit-stream data (24 bytes) is carried in the chunk with byte order reversed.
    /// This chunk may be found in AIFF files that contain AES data.
    /// </summary>
    class AESDChunk : Chunk
    {
        /// <summary>
        /// Initializes a new instance of the AESDChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public AESDChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Gets the description of the AES data chunk.
        /// </summary>
        public string Description => InnerText;
        
    }

    /// <summary>
    /// Represents an annotation chunk ('ANNO') in an AIFF file.
    /// Contains general text information about the audio data.
    /// This is one of the optional Common Chunk Types defined in the AIFF-C specification.
    /// </summary>
    class AnnoChunk : Chunk
    {
        /// <summary>
        /// Initializes a new instance of the AnnoChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public AnnoChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Gets the annotation text data from the chunk.
        /// </summary>
        public string Data => InnerText;
    }

    /// <summary>
    /// Represents an application specific chunk ('APPL') in an AIFF file.
    /// Contains application-specific data. The first 4 characters are the 4-character
    /// creator ID of the application, followed by the application-specific data.
    /// This is one of the optional Common Chunk Types defined in the AIFF-C specification.
    /// </summary>
    class ApplChunk : Chunk
    {
        /// <summary>
        /// Initializes a new instance of the ApplChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public ApplChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Gets the 4-character application/creator ID.
        /// Identifies the application that created this chunk.
        /// </summary>
        public string Application
        {
            get
            {
                string text = InnerText;
                // The four-character creator ID is returned when at least one character
                // follows it; shorter text yields empty for both Application and Data.
                if (text.Length >= 5)  // 4 chars + at least 1 following char
                    return text.Substring(0, 4);
                return "";
            }
        }

        /// <summary>
        /// Gets the application-specific data (excluding the 4-character application ID).
        /// Contains additional data formatted according to the application's specifications.
        /// </summary>
        public string Data
        {
            get
            {
                string text = InnerText;
                if (text.Length >= 5)  // Need at least 4 chars + 1 data char
                    return text.Substring(4);  // Skip the 4-character app ID
                return "";
            }
        }
    }

    /// <summary>
    /// Represents an authentication chunk ('AUTH') in an AIFF file.
    /// Contains information about the authentication of the AIFF file, including
    /// credits, logos, and other metadata. This chunk can contain multiple text strings.
    /// </summary>
    class AuthChunk : Chunk
    {
        /// <summary>
        /// Initializes a new instance of the AuthChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public AuthChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Gets the authentication text data from the chunk.
        /// Contains the authentication information for the AIFF file.
        /// </summary>
        public string Data => InnerText;
    }

    /// <summary>
    /// Represents an AIFF format version chunk ('FVER') in an AIFF-C file.
    /// Specifies the version of the AIFF format that the file conforms to.
    /// This chunk is required to appear first in the file, before any other data chunks.
    /// The timestamp indicates which version of the AIFF format is in use.
    /// This is required for all AIFF-C files and must appear before any other data.
    /// </summary>
    class FverChunk : Chunk
    {
        /// <summary>AIFF-C version 1 timestamp</summary>
        public const uint AIFCVersion1 = 0xA2805140;

        /// <summary>
        /// The timestamp value indicating the AIFF format version.
        /// Uses Mac OS time format (seconds since Jan 1, 1904).
        /// A value of 0xA2805140 (2726318400) indicates AIFF-C Version 1.
        /// </summary>
        public uint timestamp;

        /// <summary>
        /// Initializes a new instance of the FverChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public FverChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;

            // Resets timestamp so a chunk shorter than 4 bytes leaves 0, which IsValid rejects.
            Clear();

            // 1. Checking format version chunk size
            if (len < 4)
            {
                return;
            }

            // 2. Reading format version chunk data
            int index = 0;
            // Read in the big-endian order AIFF uses, independent of the host byte order.
            timestamp = ((uint)data[index] << 24) | ((uint)data[index + 1] << 16) | ((uint)data[index + 2] << 8) | data[index + 3];
            index += 4;
        }

        /// <summary>
        /// Checks if the timestamp is the valid AIFF-C version 1 timestamp.
        /// </summary>
        /// <returns>True if the timestamp is valid (AIFF-C version 1), false otherwise.</returns>
        public bool IsValid()
        {
            // Only the exact AIFF-C version 1 timestamp counts as valid; any other value,
            // including 0 from a short chunk, is false.
            return timestamp == AIFCVersion1;
        }

        /// <summary>
        /// Clears the FVER data by resetting the timestamp to zero.
        /// Used to initialize the chunk state before parsing.
        /// </summary>
        public void Clear()
        {
            timestamp = 0;
        }

    }

    /// <summary>
    /// Represents a name chunk ('NAME') in an AIFF file.
    /// Contains the name of the sampled sound/audio file or other audio data.
    /// This is one of the common chunk types defined in the AIFF-C specification.
    /// </summary>
    class NameChunk : Chunk
    {
        /// <summary>
        /// Initializes a new instance of the NameChunk class by copying from a base Chunk.
        /// </summary>
        /// <param name="source">The base chunk to copy from.</param>
        public NameChunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Gets the name text data from the chunk.
        /// Contains the name of the audio file or sampled sound.
        /// </summary>
        public string Data => InnerText;
    }
}
