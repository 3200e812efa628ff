using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using elvezo.Helper;
using Un4seen.Bass;

namespace elvezo.Services
{
    /// <summary>
    /// Represents a single slot in the Sampler
    /// Each slot can hold one sample with various parameters
    /// </summary>
    public class SamplerSlot
    {
        /// <summary>
        /// BASS sample handle (0 = no sample loaded)
        /// </summary>
        private int _sampleHandle;

        /// <summary>
        /// Maximum concurrent voices per slot (for polyphony)
        /// </summary>
        public const int MaxPolyphony = 8;

        /// <summary>
        /// Slot index
        /// </summary>
        public int SlotIndex { get; private set; }

        /// <summary>
        /// Slot name/label
        /// </summary>
        public string SlotName { get; set; }

        /// <summary>
        /// Whether this slot is enabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Slot color for visual identification (Avalonia Color)
        /// </summary>
        public Color SlotColor { get; set; }

        /// <summary>
        /// File path of the sample file
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// Display name (filename without path)
        /// </summary>
        public string FileName
        {
            get
            {
                // An empty or null path shows as "Empty", so the display name is never blank.
                if (!string.IsNullOrEmpty(FilePath))
                {
                    return Path.GetFileName(FilePath);
                }
                return "Empty";
            }
        }

        /// <summary>
        /// Sample rate of the source file (for resampling)
        /// </summary>
        public int SampleRate { get; set; } = 44100;

        /// <summary>
        /// Number of channels in the source file
        /// </summary>
        public int Channels { get; set; } = 2;

        /// <summary>
        /// Region start byte offset (-1 = use entire file)
        /// </summary>
        public long RegionStartBytes { get; set; } = -1;

        /// <summary>
        /// Region end byte offset (-1 = use entire file)
        /// </summary>
        public long RegionEndBytes { get; set; } = -1;

        /// <summary>
        /// Volume level (0.0 - 1.0)
        /// </summary>
        public double Volume { get; set; } = 1.0;

        /// <summary>
        /// Pan position (-1.0 = left, 0 = center, 1.0 = right)
        /// </summary>
        public double Pan { get; set; } = 0.0;

        /// <summary>
        /// Is this slot muted?
        /// </summary>
        public bool IsMuted { get; set; } = false;

        /// <summary>
        /// Is this slot soloed?
        /// </summary>
        public bool IsSolo { get; set; } = false;

        /// <summary>
        /// MIDI channel
        /// </summary>
        public int MidiChannel { get; set; }

        /// <summary>
        /// MIDI note range - low note
        /// </summary>
        public int MidiNoteLow { get; set; } = 0;

        /// <summary>
        /// MIDI note range - high note
        /// </summary>
        public int MidiNoteHigh { get; set; } = 127;

        /// <summary>
        /// Root note (for pitched playback)
        /// </summary>
        public int RootNote { get; set; } = 60; // C4

        // Front-panel knobs (milliseconds)
        public double AttackMs { get; set; } = 10.0;    // Attack env (10ms - 1s)
        public double DecayMs { get; set; } = 100.0;    // Decay env (100ms - 4s)
        public double HoldMs { get; set; } = 0.0;       // Hold env (0ms - 2s)
        public double SustainPercent { get; set; } = 70.0; // Sustain level (0-100%)
        public double ReleaseMs { get; set; } = 200.0;  // Release env (50ms - 4s)

        // Inline editor knobs (0-100 percentage)
        public double AttackCurve { get; set; } = 50.0;      // Attack curve type
        public double ReleaseCurve { get; set; } = 50.0;     // Release curve type
        public double LowPassFreqHz { get; set; } = 20000.0;  // Lowpass cutoff (100-20000Hz)
        public double LowPassResonance { get; set; } = 0.0;   // Lowpass resonance (0-100%)
        public double HighPassFreqHz { get; set; } = 20.0;    // Highpass cutoff (20-6000Hz)
        public double HighPassResonance { get; set; } = 0.0;  // Highpass resonance (0-100%)

        /// <summary>
        /// Constructor - creates a slot with the given index and name
        /// </summary>
        public SamplerSlot(int slotIndex, string slotName = null)
        {
            SlotIndex = slotIndex;
            // Slot names are 1-based for display, so index 0 becomes "Slot 1". A null name gets
            // this default, but an empty string is kept as given.
            SlotName = slotName ?? $"Slot {slotIndex + 1}";
            IsEnabled = false;
        }

        /// <summary>
        /// Track an active note playing on this slot
        /// </summary>
        private Dictionary<int, int> _activeNotes = new Dictionary<int, int>();

        /// <summary>
        /// Get the BASS sample handle for this slot
        /// </summary>
        public int SampleHandle => _sampleHandle;

        /// <summary>
        /// Current number of active voices
        /// </summary>
        public int ActiveVoiceCount => _activeNotes.Count;

        /// <summary>
        /// Try to add an active note. Returns false if already at max polyphony.
        /// </summary>
        public bool AddActiveNote(int midiNote, int streamHandle)
        {
            // The limit counts distinct notes. At 8 voices even a retrigger of a note already held
            // is refused. Below the limit, a repeated note overwrites its stored handle, and the
            // earlier handle is no longer tracked here.
            if (_activeNotes.Count >= MaxPolyphony)
            {
                return false; // At max voices
            }

            _activeNotes[midiNote] = streamHandle;
            return true;
        }

        /// <summary>
        /// Remove an active note when it stops
        /// </summary>
        public int RemoveActiveNote(int midiNote)
        {
            // Returns 0 when the note is not active. BASS never hands out 0 as a valid handle, so
            // callers can test the result against 0.
            if (_activeNotes.TryGetValue(midiNote, out int streamHandle))
            {
                _activeNotes.Remove(midiNote);
                return streamHandle;
            }
            return 0;
        }

        /// <summary>
        /// Get all active notes for this slot
        /// </summary>
        public Dictionary<int, int> GetActiveNotes()
        {
            // Returns a copy, so callers can remove notes while iterating the result.
            return new Dictionary<int, int>(_activeNotes);
        }

        /// <summary>
        /// Clear all active notes
        /// </summary>
        public void ClearActiveNotes()
        {
            _activeNotes.Clear();
        }

        /// <summary>
        /// Check if this slot responds to a specific MIDI note
        /// </summary>
        public bool IsNoteInRange(int midiNote)
        {
            // A disabled slot answers no note at all. Both bounds are inclusive, and a low note
            // above the high note matches nothing.
            return IsEnabled && midiNote >= MidiNoteLow && midiNote <= MidiNoteHigh;
        }

        /// <summary>
        /// Load a sample file into this slot using BASS.
        /// </summary>
        /// <param name="filePath">@Path to the audio file to load.</param>
        /// <param name="sampleRate">@Sample rate of the file in Hz.</param>
        /// <param name="channels">@Number of channels (1=mono, 2=stereo, etc.).</param>
        /// <param name="regionStartBytes">@Optional start offset in bytes for region playback.</param>
        /// <param name="regionEndBytes">@Optional end offset in bytes for region playback.</param>
        public void LoadFile(string filePath, int sampleRate, int channels, long regionStartBytes = -1, long regionEndBytes = -1)
        {
            // Unload previous sample if any
            if (_sampleHandle != 0)
            {
                // The old sample is freed before loading so its handle is not leaked. If the new
                // load fails, the slot keeps no handle at all.
                Bass.BASS_SampleFree(_sampleHandle);
                _sampleHandle = 0;
            }

            // Load sample with BASS
            _sampleHandle = Bass.BASS_SampleLoad(filePath, 0, 0, 128, BASSFlag.BASS_DEFAULT);

            // On failure, FilePath, SampleRate, Channels and the region keep their previous
            // values, but the slot is disabled.
            if (_sampleHandle == 0)
            {
                // Error loading sample
                Utils.LogWrite(LogEventType.Error, $"SamplerSlot: Failed to load sample for Slot {SlotIndex}: {Bass.BASS_ErrorGetCode()}");
                IsEnabled = false;
                return;
            }

            // Successfully loaded
            FilePath = filePath;
            // These are assigned only after a successful load, so they describe the sample that
            // was actually loaded.
            SampleRate = sampleRate;
            Channels = channels;
            RegionStartBytes = regionStartBytes;
            RegionEndBytes = regionEndBytes;
            IsEnabled = true;

            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} loaded BASS sample '{FileName}' ({sampleRate}Hz, {channels}ch, handle={_sampleHandle})");
        }

        /// <summary>
        /// Unload the sample from this slot.
        /// </summary>
        public void UnloadFile()
        {
            if (_sampleHandle != 0)
            {
                Bass.BASS_SampleFree(_sampleHandle);
                _sampleHandle = 0;
            }

            // These values match the property initializers, so an unloaded slot looks like a
            // freshly built one.
            FilePath = string.Empty;
            SampleRate = 44100;
            Channels = 2;
            RegionStartBytes = -1;
            RegionEndBytes = -1;
            IsEnabled = false;
            // This only forgets the tracked note handles. It does not stop any streams that are
            // still playing.
            ClearActiveNotes();

            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} unloaded");
        }

        /// <summary>
        /// Reset all advanced parameters to default values.
        /// </summary>
        public void ResetParameters()
        {
            // These values must match the property initializers. Volume, pan, mute, solo and the
            // MIDI settings are left unchanged.
            AttackMs = 10.0;
            DecayMs = 100.0;
            HoldMs = 0.0;
            SustainPercent = 70.0;
            ReleaseMs = 200.0;
            AttackCurve = 50.0;
            ReleaseCurve = 50.0;
            LowPassFreqHz = 20000.0;
            LowPassResonance = 0.0;
            HighPassFreqHz = 20.0;
            HighPassResonance = 0.0;

            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} parameters reset to defaults");
        }

        /// <summary>
        /// Copy all parameters from another slot to this slot.
        /// </summary>
        /// <param name="sourceSlot">@Slot to copy parameters from.</param>
        public void CopyParametersFrom(SamplerSlot sourceSlot)
        {
            // Front-panel knobs
            AttackMs = sourceSlot.AttackMs;
            // Only envelope, filter, root note and note range are copied. The file, volume, pan,
            // mute, solo, MIDI channel and enabled state stay with this slot. A null source
            // throws.
            DecayMs = sourceSlot.DecayMs;
            HoldMs = sourceSlot.HoldMs;
            SustainPercent = sourceSlot.SustainPercent;
            ReleaseMs = sourceSlot.ReleaseMs;

            // Inline editor knobs
            AttackCurve = sourceSlot.AttackCurve;
            ReleaseCurve = sourceSlot.ReleaseCurve;
            LowPassFreqHz = sourceSlot.LowPassFreqHz;
            LowPassResonance = sourceSlot.LowPassResonance;
            HighPassFreqHz = sourceSlot.HighPassFreqHz;
            HighPassResonance = sourceSlot.HighPassResonance;

            // MIDI
            RootNote = sourceSlot.RootNote;
            MidiNoteLow = sourceSlot.MidiNoteLow;
            MidiNoteHigh = sourceSlot.MidiNoteHigh;

            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} copied parameters from Slot {sourceSlot.SlotIndex}");
        }
    }
}
