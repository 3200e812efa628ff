/*
 * Describes a section of an audio file in seconds and, once Calculate has run, in byte offsets.
 * Calculate opens the file with BASS as a decode-only stream, reads its real length, clamps Start
 * and Length to it, and converts both to bytes. isCalculated caches the outcome, so later calls
 * return at once. The expected order is to set FileName, Start and Length, then call Calculate,
 * then read the byte values or isPlaybackRegion.
 */
using System;
using System.Linq;
using System.IO;
using Un4seen.Bass;

namespace ElveZo {
    public class PlaybackRegion {

        /// <summary>
        /// Tolerance in seconds within which two times count as equal, both here and in Calculate's
        /// whole-file check.
        /// </summary>
        public  const float SOUND_PRECISION_SECOND = 0.05f;
        
        public string FileName { get; set; }     // file name
        public double Start { get; set; }        // Where does the soundbite start in the source file (seconds)
        public double Length { get; set; }       // Length of whole playback region (seconds)
        public double FileLength { get; set; }   // length of source file in seconds

        public bool isActive { get; set; }       // Is this a playback region or just the whole file from 0?
        /// <summary>
        /// Set by Calculate on the init-error path and at its end, whether or not the stream
        /// opened. It is not set by the early returns for an empty name or zero Start and Length.
        /// </summary>
        public bool isCalculated { get; set; }

        public long StartBytes { get; set; }     // byte equivalents
        public long LengthBytes { get; set; }
        public long FileBytes { get; set; }

        public PlaybackRegion() {
            FileName = "";
            isActive = isCalculated = false;
            Start = 0;
            Length = 0;
            FileLength = 0;
            StartBytes = 0;
            LengthBytes = 0;
            FileBytes = 0;
        }

        /// <summary>
        /// Whether the calculated region differs from the whole file
        /// </summary>
        public bool isPlaybackRegion() {
            // Before Calculate, FileLength is still 0, so no region can be judged.
            if (!isCalculated) {
                return false;
            }
            
            bool isPlayback = false;
            // For example, FileLength 120 with Start 0 and Length 119.97 differs by only 0.03 s,
            // so it gives false; Start 10 gives true. Files of 0.05 s or less never count as
            // regions.
            if (FileLength > SOUND_PRECISION_SECOND
                && (Math.Abs(FileLength - Length) > SOUND_PRECISION_SECOND
                ||  Start > SOUND_PRECISION_SECOND)) {
                    isPlayback = true;
            }

            return isPlayback;
        }

        public bool Calculate() {
            if (FileName == "") { return false; }
            if (Start == 0 && Length == 0) { return false; }
            // Once calculated, later calls return true without reopening the file.
            if (isCalculated) { return true; }

            int nAudioCard = 0;
            string lsTitle = "PlaybackRegion.Calculate";

            int hStream = 0;

            bool isSuccessfulCalculation = false;
            // Set up front and cleared only when the clamped region turns out to span the whole
            // file.
            isActive = true;
            // Uses device 0 at 44100 Hz. The error code is only checked when BASS_Init returns
            // true; if it returns false, the method still goes on to open the stream.
            if (Un4seen.Bass.Bass.BASS_Init(nAudioCard, 44100, BASSInit.BASS_DEVICE_DEFAULT, System.IntPtr.Zero)) {
                if (Un4seen.Bass.Bass.BASS_ErrorGetCode() != BASSError.BASS_OK) {
                    Utils.LogWrite(LogEventType.Error, lsTitle + String.Format(": Couldn't init BASS (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    isCalculated = true;
                    return false;
                }
            }

            try { // open the file for decoding only
                // BASS_STREAM_DECODE creates a stream used only to query lengths, not to play;
                // offset 0 and length 0 cover the whole file.
                hStream = Un4seen.Bass.Bass.BASS_StreamCreateFile(FileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (hStream == 0) {
                    Utils.LogWrite(LogEventType.Error, lsTitle + String.Format(": Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(FileName), Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                } else {
                    bool isLengthFixed = false;

                    FileBytes = Un4seen.Bass.Bass.BASS_ChannelGetLength(hStream);
                    FileLength = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(hStream, FileBytes);

                    // A Start past the end of the file falls back to the beginning.
                    if (Start > FileLength) {
                        Start = 0;
                        isLengthFixed = true;
                    }

                    // For example, FileLength 60, Start 50 and Length 20 shrink Length to 10.
                    if (Start + Length > FileLength) {
                        Length = FileLength - Start; //fix the playback region
                        isLengthFixed = true;
                    }

                    // A region starting at 0 and ending within 0.05 s of the end is treated as the
                    // whole file. For example, FileLength 60 with Length 59.98 gives isActive
                    // false and Length 60.
                    if (Start == 0 && Math.Abs(FileLength - Length - Start) <= 0.05) {
                        isActive = false;
                        Start = 0;
                        Length = FileLength;
                        isLengthFixed = true;                        
                    }

                    // convert seconds to bytes
                    StartBytes = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(hStream, Start);
                    // The length is taken as end offset minus start offset, so StartBytes +
                    // LengthBytes equals the byte position of Start + Length.
                    LengthBytes = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(hStream, Start + Length) - StartBytes;                    

                    isSuccessfulCalculation = true;                    
                }

            } catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, lsTitle + ": Couldn't read channel size " + Path.GetFileName(FileName) + ": " + ex.Message);
            } finally { // Free the stream
                // The stream is freed in finally, so the handle is released on success and on
                // exception; BASS itself is not freed here.
                if (hStream != 0)
                    Un4seen.Bass.Bass.BASS_StreamFree(hStream);
            }

            // Reached after success, a failed stream open or a caught exception; each marks the
            // region calculated, so Calculate does not try again.
            isCalculated = true;
            return isSuccessfulCalculation;
        }


    }
}
