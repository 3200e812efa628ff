using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Avalonia.Media;
using Un4seen.Bass;
using Avalonia;
using elvezo.Helper;

namespace elvezo.Services
{
    /// <summary>
    /// Represents one of 8 sampler slots with individual file, MIDI mapping, and parameters
    /// Uses BASS HSAMPLE for sample playback (not streaming - proper for drum hits)
    /// </summary>
    public class SamplerSlot
    {
        private int _sampleHandle = 0;
        
        // Polyphonic voice tracking for release phase
        private int _lastTriggeredStream = 0;
        private long _noteOnTimestamp = 0; // When the note was triggered (using timeGetTime)
        private long _noteOffTimestamp = 0; // When the note was released (using timeGetTime)
        private bool _isInReleasePhase = false;

        // Maximum polyphony to prevent resource exhaustion
        public const int MaxPolyphony = 8;

        public int SlotIndex { get; private set; }
        public string SlotName { get; set; }
        public string FilePath { get; set; } = string.Empty;
        /// <summary>
        /// "Empty" is display text for a slot with no path. It is not a file name.
        /// </summary>
        public string FileName => !string.IsNullOrEmpty(FilePath) ? Path.GetFileName(FilePath) : "Empty";
        public int SampleRate { get; set; } = 44100;
        public int Channels { get; set; } = 2;
        
        // Cyclic mode support - use byte positions like WavPlayer
        public long RegionStartBytes { get; set; } = -1;
        public long RegionEndBytes { get; set; } = -1;

        public int SampleHandle => _sampleHandle;
        public bool IsEnabled { get; set; }
        public Color SlotColor { get; set; }

        // Playback Parameters (same as WavPlayer)
        public long TrigPositionBytes { get; set; } = 0; // Trigger position in BYTES (like WavPlayer)
        public long SampleLengthBytes { get; set; } = 0; // Sample length in bytes
        public int PlaybackMode { get; set; } = 0; // 0=oneshot, 1=regstart, 2=cyc, 3=cycfwd, 4=cycrev
        public double Volume { get; set; } = 1.0;
        public double Pan { get; set; } = 0.0;
        public int MidiChannel { get; set; }
        public int MidiNoteLow { get; set; } = 0;   // First MIDI note this slot responds to
        public int MidiNoteHigh { get; set; } = 127; // Last MIDI note this slot responds to  
        public bool IsMuted { get; set; } = false;
        public bool IsSolo { get; set; } = false;
        public int RootNote { get; set; } = 60;    // MIDI note that plays at normal pitch (middle C)

        // Independent ADSR Envelope Parameters (per slot!)
        public double AttackMs { get; set; } = 10.0;    // 0-5000ms
        public double DecayMs { get; set; } = 100.0;    // 0-5000ms
        public double HoldMs { get; set; } = 0.0;       // 0-5000ms
        public double SustainPercent { get; set; } = 70.0; // 0-100%
        public double ReleaseMs { get; set; } = 200.0;  // 0-10000ms
        public double AttackCurve { get; set; } = 50.0;  // 0-100 (linear to exponential)
        public double ReleaseCurve { get; set; } = 50.0; // 0-100 (linear to exponential)
        
        // MIDI NOTE-ON TIMING: Timestamp-based release phase (NO BLOCKING!)
        public long NoteOnTimestamp => _noteOnTimestamp;
        public long NoteOffTimestamp => _noteOffTimestamp;
        public bool IsInReleasePhase => _isInReleasePhase;

        // Effects Parameters
        
        // Low-pass Filter (BASS native)
        public bool LowPassEnabled { get; set; } = false;
        public double LowPassFreqHz { get; set; } = 20000.0;  // 20Hz-20kHz
        public double LowPassResonance { get; set; } = 0.0;    // 0-10dB
        
        // High-pass Filter (BASS native) 
        public bool HighPassEnabled { get; set; } = false;
        public double HighPassFreqHz { get; set; } = 20.0;    // 20Hz-20kHz
        public double HighPassResonance { get; set; } = 0.0;    // 0-10dB
        
        // Filter with Envelope (when envelope OFF)
        public bool FilterEnvelopeEnabled { get; set; } = false;
        
        // Pitch with Envelope 
        public bool PitchEnvelopeEnabled { get; set; } = false;
        
        // LFO Parameters for Slot
        public int FilterLfoShape { get; set; } = 0;  // 0=None, 1=Square, 2=Saw, 3=Sine, 4=Random
        public double FilterLfoSpeed { get; set; } = 2.0;  // Whole numbers only (not divisors)
        public int PitchLfoShape { get; set; } = 0;   // 0=None, 1=Square, 2=Saw, 3=Sine, 4=Random
        public double PitchLfoSpeed { get; set; } = 2.0;   // Whole numbers only (not divisors)

        // Filter Envelope Parameters (like LoopSampler)
        public List<Point> FilterEnvelopePoints { get; set; } = new List<Point>
        {
            new Point(0.0, 0.5),  // Location=0.0 (trigger), Level=0.5 (neutral)
            new Point(1.0, 0.5)   // Location=1.0 (release), Level=0.5 (neutral)
        };
        public bool FilterEnvelopeTargetIsLowPass { get; set; } = true; // true=LowPass, false=HighPass
        public double FilterEnvelopeRangeHz { get; set; } = 5000.0; // Range for envelope modulation

        // Pitch Envelope Parameters (like LoopSampler)
        public List<Point> PitchEnvelopePoints { get; set; } = new List<Point>
        {
            new Point(0.0, 0.5),  // Location=0.0 (trigger), Level=0.5 (neutral)
            new Point(1.0, 0.5)   // Location=1.0 (release), Level=0.5 (neutral)
        };
        /// <summary>
        /// Level 0.5 in the pitch points is neutral, and this value sets the span the envelope can
        /// reach.
        /// </summary>
        public double PitchEnvelopeRangeSemitones { get; set; } = 12.0; // ±12 semitones

        // PER-SLOT BASE FILTER EFFECT STORAGE
        public ConcurrentDictionary<int, int> ActiveFilterFxHandles { get; } = new ConcurrentDictionary<int, int>();
        public ConcurrentDictionary<int, int> ActiveLpfFxHandles { get; } = new ConcurrentDictionary<int, int>();
        public ConcurrentDictionary<int, int> ActiveHpfFxHandles { get; } = new ConcurrentDictionary<int, int>();
        /// <summary>
        /// All four maps are keyed by int. ResetParameters clears only the filter handle map and
        /// the base frequency map.
        /// </summary>
        public ConcurrentDictionary<int, float> ActiveBaseFrequencies { get; } = new ConcurrentDictionary<int, float>();

        // Variation/Round Robin Support
        /// <summary>List of byte positions for each variation region</summary>
        public List<long> VariationPositions { get; set; } = new List<long>();
        /// <summary>List of end byte positions for each variation</summary>
        public List<long> VariationEndPositions { get; set; } = new List<long>();
        /// <summary>Current variation index for round-robin</summary>
        public int CurrentVariationIndex { get; set; } = 0;
        /// <summary>Cycle mode: 0=Sequential, 1=Random, 2=No Repeat</summary>
        public int CycleMode { get; set; }
        /// <summary>True if round-robin is active (multiple variations)</summary>
        public bool IsRoundRobinActive => VariationPositions.Count > 1;
        /// <summary>Currently displayed variation index (for UI highlightIndicator)</summary>
        public int LastPlayedIndex => _lastPlayedIndex;
        private int _lastPlayedIndex = 0;
        private int _lastRandomIndex = -1; // For No Repeat mode - avoid same index twice
        private Random _random = new Random();
        
        /// <summary>Get the byte positions for the next variation in round-robin sequence</summary>
        public (long trigPos, long endPos, int index) GetNextVariation()
        {
            // With no variations the slot's own trigger position is used, the end is -1 and the
            // last played index is left as it was.
            if (VariationPositions.Count == 0)
                return (TrigPositionBytes, -1, 0);
            
            int index;
            switch (CycleMode)
            {
                case 1: // Random
                    index = _random.Next(VariationPositions.Count);
                    break;
                    
                case 2: // No Repeat
                    // Pick random index but don't repeat the same one twice in a row
                    if (VariationPositions.Count > 1)
                    {
                        // This loop always ends, because with two or more entries some index
                        // differs from the last one. With exactly two entries it alternates
                        // strictly.
                        do
                        {
                            index = _random.Next(VariationPositions.Count);
                        } while (index == _lastRandomIndex);
                    }
                    else
                    {
                        index = 0;
                    }
                    // Only No Repeat mode records this. Switching from Random to No Repeat
                    // therefore compares against an older pick, or against -1.
                    _lastRandomIndex = index;
                    break;
                    
                default: // Sequential (0)
                    // The current index is returned before the counter advances, so with 3
                    // variations the calls give 0, 1, 2, 0 and so on.
                    index = CurrentVariationIndex;
                    // CurrentVariationIndex is only wrapped here, after it has been read.
                    CurrentVariationIndex = (CurrentVariationIndex + 1) % VariationPositions.Count;
                    break;
            }
            
            _lastPlayedIndex = index;
            // VariationEndPositions must hold at least as many entries as VariationPositions,
            // since the same index reads both lists.
            return (VariationPositions[index], VariationEndPositions[index], index);
        }
        
        /// <summary>Get display name for current cycle mode</summary>
        public string CycleModeName
        {
            get
            {
                switch (CycleMode)
                {
                    case 1: return "Rnd";
                    case 2: return "NR";
                    default: return "Seq";
                }
            }
        }
        
        /// <summary>Get display text showing variation count and current position</summary>
        public string VariationDisplayText
        {
            get
            {
                if (!IsRoundRobinActive)
                    return "";
                // Shown 1-based. With 4 variations and index 1 last played, this reads "RR 2/4
                // Seq".
                return $"RR {_lastPlayedIndex + 1}/{VariationPositions.Count} {CycleModeName}";
            }
        }
        
        /// <summary>Clear all variation data (call when loading new sample)</summary>
        public void ClearVariations()
        {
            VariationPositions.Clear();
            VariationEndPositions.Clear();
            CurrentVariationIndex = 0;
            // -1 matches no index, so the first No Repeat pick after clearing may land anywhere.
            _lastRandomIndex = -1;
        }

        // Stream handles for all currently active notes using this slot (for polyphony)
        private Dictionary<int, int> _activeNotes = new Dictionary<int, int>();



        // Constructor
        public SamplerSlot(int slotIndex, string slotName = null)
        {
            SlotIndex = slotIndex;
            // The default name is 1-based, so slot index 0 is named "Slot 1".
            SlotName = slotName ?? $"Slot {slotIndex + 1}";
            IsEnabled = false;
        }

        // Polyphony Methods
        public bool AddActiveNote(int midiNote, int streamHandle)
        {
            // The cap counts held notes, not streams. With 8 notes held, even retriggering a note
            // that is already held is refused.
            if (_activeNotes.Count >= MaxPolyphony)
                return false;

            // Retriggering a held note overwrites its handle. The earlier stream is no longer
            // tracked here.
            _activeNotes[midiNote] = streamHandle;
            _lastTriggeredStream = streamHandle;
            return true;
        }

        /// <summary>
        /// Returns 0 when the note is not active. Callers treat 0 as meaning no stream.
        /// </summary>
        public int RemoveActiveNote(int midiNote)
        {
            if (_activeNotes.TryGetValue(midiNote, out int streamHandle))
            {
                _activeNotes.Remove(midiNote);
                return streamHandle;
            }
            return 0;
        }

        // Get all active stream handles for setting release phase
        public Dictionary<int, int> GetActiveNotes()
        {
            // A copy is returned, so callers can iterate it while notes are added or removed.
            return new Dictionary<int, int>(_activeNotes);
        }

        // Get most recently triggered stream for release phase
        public int GetLastTriggeredStream()
        {
            // The last triggered handle is returned only while it still belongs to a held note.
            // Once that note is removed, any other held stream is returned instead.
            if (_lastTriggeredStream != 0 && _activeNotes.ContainsValue(_lastTriggeredStream))
                return _lastTriggeredStream;
            
            // Find any active stream
            if (_activeNotes.Count > 0)
            {
                // This returns whichever handle enumerates first. Dictionary order does not
                // reflect trigger order.
                foreach (var streamHandle in _activeNotes.Values)
                    return streamHandle;
            }
            
            return 0;
        }

        // MIDI NOTE-ON TIMING: Set note-on timestamp using timeGetTime() - NO BLOCKING!
        public void SetNoteOnTimestamp(long timestamp)
        {
            _noteOnTimestamp = timestamp;
            // A new note-on cancels any pending release. NoteOffTimestamp is 0 whenever
            // IsInReleasePhase is false.
            _noteOffTimestamp = 0; // Clear note-off when note-on occurs
            _isInReleasePhase = false;
        }
        
        // MIDI NOTE-ON TIMING: Set note-off timestamp for timestamp-based release phase
        public void SetNoteOffTimestamp(long timestamp)
        {
            _noteOffTimestamp = timestamp;
            _isInReleasePhase = true;
        }
        
        // MIDI NOTE-ON TIMING: Clear release phase when note-on occurs
        public void ClearReleasePhase()
        {
            // This resets the same release state as SetNoteOnTimestamp, but keeps the note-on
            // time.
            _isInReleasePhase = false;
            _noteOffTimestamp = 0;
        }

        public void ClearActiveNotes()
        {
            _activeNotes.Clear();
        }
        
        // MIDI Note Range Methods
        public bool IsNoteInRange(int midiNote)
        {
            // A disabled slot matches no note. If MidiNoteLow is above MidiNoteHigh, no note
            // matches either.
            return IsEnabled && midiNote >= MidiNoteLow && midiNote <= MidiNoteHigh;
        }

        // File Loading Methods - BASS.NET SAMPLE API (for drums/percussion)
        public void LoadFile(string filePath, int sampleRate, int channels, long regionStartBytes = -1, long regionEndBytes = -1)
        {
            // Free existing sample
            if (_sampleHandle != 0)
            {
                // The old sample is freed before the new load is tried. If the load fails, the
                // slot has no handle and is disabled, while FilePath and the format fields keep
                // their earlier values.
                Bass.BASS_SampleFree(_sampleHandle);
                _sampleHandle = 0;
            }

            // Load sample with BASS API
            _sampleHandle = Bass.BASS_SampleLoad(
                filePath,       // File path
                0,              // Offset
                0,              // Length (0 = full file)
                128,            // Max simultaneous playbacks
                BASSFlag.BASS_DEFAULT // FX flags
            );

            // Slot metadata is only updated after a successful load.
            if (_sampleHandle == 0)
            {
                Utils.LogWrite(LogEventType.Error, $"SamplerSlot: Failed to load sample for Slot {SlotIndex}: {Bass.BASS_ErrorGetCode()}");
                IsEnabled = false;
                return;
            }

            // Update slot metadata
            FilePath = filePath;
            SampleRate = sampleRate;
            Channels = channels;
            // -1 on both region fields means no region. These are the defaults used here and
            // restored by UnloadFile.
            RegionStartBytes = regionStartBytes;
            RegionEndBytes = regionEndBytes;
            IsEnabled = true;
            
            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} loaded BASS sample '{FileName}' ({sampleRate}Hz, {channels}ch, handle={_sampleHandle})");
        }

        public void UnloadFile()
        {
            // Free BASS sample
            if (_sampleHandle != 0)
            {
                Bass.BASS_SampleFree(_sampleHandle);
                _sampleHandle = 0;
            }
            
            FilePath = string.Empty;
            // These values restore the property initializers, so an unloaded slot looks like a
            // freshly constructed one.
            SampleRate = 44100;
            Channels = 2;
            RegionStartBytes = -1;
            RegionEndBytes = -1;
            IsEnabled = false;
            
            // Clear polyphony and variation data
            ClearActiveNotes();
            // Variations are byte positions into the freed sample, so they are dropped with it.
            ClearVariations();
        }



        // Reset parameters to defaults
        public void ResetParameters()
        {
            AttackMs = 10.0;
            DecayMs = 100.0;
            HoldMs = 0.0;
            SustainPercent = 70.0;
            ReleaseMs = 200.0;
            AttackCurve = 50.0;
            ReleaseCurve = 50.0;
            LowPassEnabled = false;
            LowPassFreqHz = 20000.0;
            LowPassResonance = 0.0;
            HighPassEnabled = false;
            HighPassFreqHz = 20.0;
            HighPassResonance = 0.0;
            FilterEnvelopeEnabled = false;
            FilterEnvelopeTargetIsLowPass = true;
            FilterEnvelopeRangeHz = 5000.0;
            // New list instances are created, so any list previously handed out, for example to
            // another slot, is left untouched.
            FilterEnvelopePoints = new List<Point>
            {
                new Point(0.0, 0.5),
                new Point(1.0, 0.5)
            };
            PitchEnvelopeEnabled = false;
            PitchEnvelopeRangeSemitones = 12.0;
            PitchEnvelopePoints = new List<Point>
            {
                new Point(0.0, 0.5),
                new Point(1.0, 0.5)
            };
            FilterLfoShape = 0;
            FilterLfoSpeed = 2.0;
            PitchLfoShape = 0;
            PitchLfoSpeed = 2.0;

            // CRITICAL: Clear per-SLOT dictionaries to prevent cross-contamination
            ActiveFilterFxHandles.Clear();
            // Volume, pan, RootNote, the MIDI range and the loaded file are not part of this
            // reset.
            ActiveBaseFrequencies.Clear();
            
            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} parameters reset to defaults");
        }

        // Copy parameters from another slot
        public void CopyParametersFrom(SamplerSlot sourceSlot)
        {
            AttackMs = sourceSlot.AttackMs;
            DecayMs = sourceSlot.DecayMs;
            HoldMs = sourceSlot.HoldMs;
            SustainPercent = sourceSlot.SustainPercent;
            ReleaseMs = sourceSlot.ReleaseMs;
            AttackCurve = sourceSlot.AttackCurve;
            ReleaseCurve = sourceSlot.ReleaseCurve;
            LowPassEnabled = sourceSlot.LowPassEnabled;
            LowPassFreqHz = sourceSlot.LowPassFreqHz;
            LowPassResonance = sourceSlot.LowPassResonance;
            HighPassEnabled = sourceSlot.HighPassEnabled;
            HighPassFreqHz = sourceSlot.HighPassFreqHz;
            HighPassResonance = sourceSlot.HighPassResonance;
            FilterEnvelopeEnabled = sourceSlot.FilterEnvelopeEnabled;
            FilterEnvelopeTargetIsLowPass = sourceSlot.FilterEnvelopeTargetIsLowPass;
            FilterEnvelopeRangeHz = sourceSlot.FilterEnvelopeRangeHz;
            // The envelope lists are copied into new lists of Point values. Later edits to either
            // slot's points do not affect the other.
            FilterEnvelopePoints = new List<Avalonia.Point>(sourceSlot.FilterEnvelopePoints);
            PitchEnvelopeEnabled = sourceSlot.PitchEnvelopeEnabled;
            PitchEnvelopeRangeSemitones = sourceSlot.PitchEnvelopeRangeSemitones;
            PitchEnvelopePoints = new List<Avalonia.Point>(sourceSlot.PitchEnvelopePoints);
            FilterLfoShape = sourceSlot.FilterLfoShape;
            FilterLfoSpeed = sourceSlot.FilterLfoSpeed;
            PitchLfoShape = sourceSlot.PitchLfoShape;
            PitchLfoSpeed = sourceSlot.PitchLfoSpeed;
            // The root note and the MIDI range are copied too. Volume, pan, mute, solo, playback
            // mode and the file are not.
            RootNote = sourceSlot.RootNote;
            MidiNoteLow = sourceSlot.MidiNoteLow;
            MidiNoteHigh = sourceSlot.MidiNoteHigh;
            
            Utils.DeepLogWrite($"SamplerSlot: Slot {SlotIndex} copied parameters from Slot {sourceSlot.SlotIndex}");
        }
    }
}
