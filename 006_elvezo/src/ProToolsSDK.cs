using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using elvezo.Helper;

namespace elvezo;

/// <summary>
/// Pro Tools SDK wrapper for POST event integration.
/// Provides high-level functions for spotting audio to Pro Tools timeline.
///
/// SDK NOTES:
///
/// 1. Clip IDs returned by PTSDK_ImportAudio are newline-separated; they are joined
///    with commas before being passed on to SpotClipsByIDString.
///
/// 2. PTSDK_SpotClipsByIDString takes:
///    - trackName: Name of the track to spot the clip onto
///    - locationSamples: Timeline position in samples
///    - chnFormat: Channel format of the clip
///
/// 3. PTSDK_CreateAudioClips returns a channel format string which is passed to
///    the subsequent spot operation for that clip.
///
/// 4. For FULL FILE spots (regionStart == 0 AND regionStop == file length) with NO sync marker,
///    the clip IDs from the import are spotted directly, with a channel format
///    (SFormat_Mono/Stereo/etc.) derived from the channel count.
///    This bypasses CreateAudioClips.
///
/// 5. Clips with a sync/snap marker (negative syncPoint) always go through
///    CreateAudioClips, even for full-file regions, so the sync point is honoured.
/// </summary>
public class ProToolsSDK
{
    // =========================================================
    // LINK TRACK AND EDIT SELECTION — SDK APPROACH
    // 1. Read current edit_mode_options JSON
    // 2. Save original JSON for restore
    // 3. Inject "link_track_and_edit_selection": true
    // 4. Set options back via SDK
    // 5. Restore original JSON afterwards
    // =========================================================
    private static string? _savedEditModeOptionsJson = null;

    // =========================================================
    // DLL IMPORTS — libProToolsSDK.dylib
    // =========================================================
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int InitPTSDK();
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RegisterPTConnection();
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetPTVersion(StringBuilder resp, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetPTSessionPath(StringBuilder resp, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetPTSessionName(StringBuilder resp, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetCurrentTimelinePosition(StringBuilder position_samples, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetAllTracks(StringBuilder track_list_json, int buffer_size);

    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetSelectedTracks(StringBuilder track_names, int buffer_size);

    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetImplicitlySelectedTracks(StringBuilder track_names, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetEditModeOptions(StringBuilder json_buffer, int buffer_size);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SetEditModeOptions([MarshalAs(UnmanagedType.LPStr)] string json_str);

    // The SDK writes the actual name of the created track into resultName.
    [DllImport("libProToolsSDK.dylib", EntryPoint = "CreateTrack", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateTrack_Native([MarshalAs(UnmanagedType.LPStr)] string trackName, int channelCount, StringBuilder resultName, int bufferSize);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetClipListString(StringBuilder clip_list_buffer, int buffer_size);
    
    /// <summary>
    /// chn_format is a StringBuilder, so it is marshalled as a writable buffer. Any format given is
    /// passed in as its contents.
    /// </summary>
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SpotClipsByIDString(
        [MarshalAs(UnmanagedType.LPStr)] string clip_ids, 
        [MarshalAs(UnmanagedType.LPStr)] string track_name, 
        long location_samples, 
        StringBuilder chn_format);
    
    [DllImport("libProToolsSDK.dylib", EntryPoint = "ImportAudio", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ImportAudio_Native(
        [MarshalAs(UnmanagedType.LPStr)] string filepath, 
        long location_samples, 
        StringBuilder fileid, 
        StringBuilder clipid);
    
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateAudioClips(
        [MarshalAs(UnmanagedType.LPStr)] string clipname, 
        [MarshalAs(UnmanagedType.LPStr)] string fileid, 
        long src_start, 
        long src_end, 
        long start, 
        long end, 
        long sync_point, 
        int channels, 
        StringBuilder clipid, 
        StringBuilder chn_format);

    // Retrieves the detailed error message of the last failed SDK call.
    [DllImport("libProToolsSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetLastError(StringBuilder error_buffer, int buffer_size);

    // =========================================================
    // INITIALIZATION
    // =========================================================
    
    /// <summary>
    /// Initialize the SDK and connection to Pro Tools
    /// </summary>
    public static void InitSDK()
    {
        try
        {
          // The return code is ignored. A missing native library, or a missing entry point,
          // surfaces as an exception on this first call and is only logged.
          InitPTSDK();
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
    }
    
    // =========================================================
    // SESSION INFO
    // =========================================================
    
    /// <summary>
    /// Get current Pro Tools session name
    /// </summary>
    public static string GetSessionName()
    {
        string name = "";
        try
        {
            StringBuilder sb = new StringBuilder(1024);
            // The native getters write into the buffer and return non-zero on success. The
            // buffer's capacity is passed as its size.
            if (GetPTSessionName(sb, sb.Capacity) != 0)
            {
                name = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
            // On an exception the caller gets "Error". A plain SDK failure returns an empty string
            // instead.
            name = "Error";
        }
        return name;
    }
    
    /// <summary>
    /// Get current Pro Tools session path
    /// </summary>
    public static string GetSessionPath()
    {
        string path = "";
        try
        {
            StringBuilder sb = new StringBuilder(2048);
            if (GetPTSessionPath(sb, sb.Capacity) != 0)
            {
                path = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
            path = "Error";
        }
        return path;
    }
    
    /// <summary>
    /// Get Pro Tools version
    /// </summary>
    public static string GetVersion()
    {
        string ver = "";
        try
        {
            StringBuilder sb = new StringBuilder(256);
            if (GetPTVersion(sb, sb.Capacity) != 0)
            {
                ver = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
            ver = "Error";
        }
        return ver;
    }
    
    /// <summary>
    /// Get current timeline position in samples
    /// </summary>
    public static string GetTimelinePosition()
    {
        string pos = "";
        try
        {
            StringBuilder sb = new StringBuilder(256);
            if (GetCurrentTimelinePosition(sb, sb.Capacity) != 0)
            {
                pos = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
            pos = "Error";
        }
        return pos;
    }
    
    // =========================================================
    // CLIP LIST
    // =========================================================
    
    /// <summary>
    /// Get list of all clips currently in Pro Tools clip list
    /// </summary>
    public static List<string> GetClipList()
    {
        List<string> clips = new List<string>();
        try
        {
            StringBuilder sb = new StringBuilder(4096);
            int res = GetClipListString(sb, sb.Capacity);
            // Here only a positive result counts as success, so a negative return gives an empty
            // list.
            if (res > 0)
            {
                // The SDK returns clip names one per line. RemoveEmptyEntries drops blank lines,
                // including one left by a trailing newline.
                string[] names = sb.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                clips.AddRange(names);
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        return clips;
    }

    // =========================================================
    // TRACK INFO
    // =========================================================
    
    /// <summary>
    /// Get list of selected track names
    /// </summary>
    public static List<string> GetSelectedTrackNames()
    {
        List<string> tracks = new List<string>();
        try
        {
            StringBuilder sb = new StringBuilder(4096);
            int res = GetSelectedTracks(sb, sb.Capacity);
            if (res > 0)
            {
                string trackList = sb.ToString();
                if (!string.IsNullOrEmpty(trackList))
                {
                    string[] names = trackList.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    tracks.AddRange(names);
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        return tracks;
    }
    
    /// <summary>
    /// Get list of tracks where clips will be edited (includes implicitly selected tracks).
    /// </summary>
    public static List<string> GetImplicitlySelectedTrackNames()
    {
        List<string> tracks = new List<string>();
        try
        {
            StringBuilder sb = new StringBuilder(4096);
            int res = GetImplicitlySelectedTracks(sb, sb.Capacity);
            if (res > 0)
            {
                string trackList = sb.ToString();
                if (!string.IsNullOrEmpty(trackList))
                {
                    string[] names = trackList.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    tracks.AddRange(names);
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        return tracks;
    }
    
    // =========================================================
    // LINK TRACK AND EDIT SELECTION
    // Enables/disables "Link Track and Edit Selection" in Pro Tools
    // via GetEditModeOptions / SetEditModeOptions SDK functions.
    // =========================================================
    
    /// <summary>
    /// Programmatically enables "Link Track and Edit Selection" in Pro Tools
    /// by directly modifying the edit_mode_options via the SDK.
    /// Call RestoreLinkTrackAndEditSelection() after the operation completes.
    /// Returns 0 if it was turned on, 1 if already enabled, -1 on error.
    /// </summary>
    public static int EnsureLinkTrackAndEditSelection()
    {
        try
        {
            // Step 1: Read current edit_mode_options JSON
            StringBuilder currentOptions = new StringBuilder(4096);
            int getResult = GetEditModeOptions(currentOptions, currentOptions.Capacity);
            
            // This SDK call reports success as exactly 1, unlike the getters above, which treat
            // any non-zero value as success.
            if (getResult != 1)
            {
                StringBuilder err = new StringBuilder(1024);
                GetLastError(err, 1024);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.EnsureLinkTrackAndEditSelection: Failed to read options: {err}");
                return -1;
            }
            
            string optionsJson = currentOptions.ToString();
            Helper.Utils.DeepLogWrite($"ProToolsSDK.EnsureLinkTrackAndEditSelection: Current options: {optionsJson}");
            
            // Step 2: Parse JSON and check if property exists
            using JsonDocument doc = JsonDocument.Parse(optionsJson);
            JsonElement root = doc.RootElement;
            
            // Navigate to edit_mode_options if it exists in root
            JsonElement editModeOptions;
            // The SDK may return the options either wrapped under "edit_mode_options" or as a bare
            // object. Both shapes are handled, and the same shape is written back below.
            if (!root.TryGetProperty("edit_mode_options", out editModeOptions))
            {
                // Root is already the edit_mode_options object
                editModeOptions = root;
            }
            
            // Check current value
            bool currentValue = false;
            if (editModeOptions.TryGetProperty("link_track_and_edit_selection", out JsonElement linkProp))
            {
                // GetBoolean throws if the value is not a JSON true/false. That lands in the
                // catch, which returns -1 and clears the saved state.
                currentValue = linkProp.GetBoolean();
            }
            
            if (currentValue)
            {
                Helper.Utils.DeepLogWrite("ProToolsSDK.EnsureLinkTrackAndEditSelection: Already ON");
                // The saved state is cleared so that a later Restore does nothing. A setting the
                // user already had on must not be switched off.
                _savedEditModeOptionsJson = null; // Nothing to restore
                return 1;
            }
            
            // Step 3: Save current options for restore
            _savedEditModeOptionsJson = optionsJson;
            
            // Step 4: Build new options JSON with link_track_and_edit_selection = true
            // We need to be careful to preserve all other properties
            Dictionary<string, JsonElement> optionsDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(editModeOptions.GetRawText());
            
            // Create a new dictionary with the updated value
            Dictionary<string, object> newOptionsDict = new Dictionary<string, object>();
            // Every other property is copied across as its JsonElement. Serialising a JsonElement
            // writes its original JSON, so nested values survive the round trip.
            foreach (var kvp in optionsDict)
            {
                if (kvp.Key == "link_track_and_edit_selection")
                {
                    newOptionsDict[kvp.Key] = true;
                }
                else
                {
                    newOptionsDict[kvp.Key] = kvp.Value;
                }
            }
            
            newOptionsDict["link_track_and_edit_selection"] = true;

            // Wrap in edit_mode_options if original was wrapped
            string newOptionsJson;
            if (root.TryGetProperty("edit_mode_options", out _))
            {
                // The anonymous type's member name serialises as written, which recreates the
                // "edit_mode_options" wrapper key.
                newOptionsJson = JsonSerializer.Serialize(new { edit_mode_options = newOptionsDict });
            }
            else
            {
                newOptionsJson = JsonSerializer.Serialize(newOptionsDict);
            }
            
            Helper.Utils.DeepLogWrite($"ProToolsSDK.EnsureLinkTrackAndEditSelection: Setting: {newOptionsJson}");
            
            // Step 5: Apply the new options
            int setResult = SetEditModeOptions(newOptionsJson);
            
            if (setResult == 1)
            {
                Helper.Utils.DeepLogWrite("ProToolsSDK.EnsureLinkTrackAndEditSelection: Successfully turned ON");
                // Only this return value, 0, leaves saved state behind, so only here does the
                // caller owe a Restore call.
                return 0; // 0 signals that we need to restore later
            }
            else
            {
                StringBuilder err = new StringBuilder(1024);
                GetLastError(err, 1024);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.EnsureLinkTrackAndEditSelection: Failed to set: {err}");
                // The saved state is cleared because nothing was changed in Pro Tools.
                _savedEditModeOptionsJson = null;
                return -1;
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite("ProToolsSDK.EnsureLinkTrackAndEditSelection: " + ex.Message);
            _savedEditModeOptionsJson = null;
            return -1;
        }
    }
    
    /// <summary>
    /// Restores Link Track and Edit Selection to its original state.
    /// </summary>
    public static void RestoreLinkTrackAndEditSelection()
    {
        try
        {
            // Null or empty means Ensure found the setting already on, failed, or was never
            // called, or that Restore already ran.
            if (string.IsNullOrEmpty(_savedEditModeOptionsJson))
            {
                Helper.Utils.DeepLogWrite("ProToolsSDK.RestoreLinkTrackAndEditSelection: Nothing to restore");
                return;
            }
            
            Helper.Utils.DeepLogWrite($"ProToolsSDK.RestoreLinkTrackAndEditSelection: Restoring: {_savedEditModeOptionsJson}");
            
            // Restore sends back the exact JSON read earlier, so every option returns to its
            // earlier value, not just the link flag.
            int result = SetEditModeOptions(_savedEditModeOptionsJson);
            if (result == 1)
            {
                Helper.Utils.DeepLogWrite("ProToolsSDK.RestoreLinkTrackAndEditSelection: Restored successfully");
            }
            else
            {
                StringBuilder err = new StringBuilder(1024);
                GetLastError(err, 1024);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.RestoreLinkTrackAndEditSelection: Failed: {err}");
            }
            
            // The slot is cleared even when the set fails, so a failed restore is not retried by a
            // second call.
            _savedEditModeOptionsJson = null;
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite("ProToolsSDK.RestoreLinkTrackAndEditSelection: " + ex.Message);
            _savedEditModeOptionsJson = null;
        }
    }

    /// <summary>
    /// Get all tracks in the Pro Tools session as JSON
    /// </summary>
    public static string GetAllTracksJson()
    {
        string json = "";
        try
        {
            StringBuilder sb = new StringBuilder(8192);
            // An empty string means either failure or an exception. Callers parsing this must
            // handle "".
            int res = GetAllTracks(sb, sb.Capacity);
            if (res > 0)
            {
                json = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        return json;
    }
    
    // =========================================================
    // SPOTTING - Core functionality for POST events
    // =========================================================
    
    /// <summary>
    /// Spot an existing clip to a track at a specific location
    /// </summary>
    /// <param name="clipId">The ID of the clip</param>
    /// <param name="trackName">The track name</param>
    /// <param name="positionSamples">Position on timeline in samples</param>
    /// <param name="channelFormat">Channel format (e.g., "SFormat_Mono", "SFormat_Stereo")</param>
    /// <returns>True on success</returns>
    public static bool SpotClipToTrack(string clipId, string trackName, long positionSamples, 
        string channelFormat = "")
    {
        try
        {
            // Use fixed 256-char buffer
            StringBuilder chanFormat = new StringBuilder(256);
            // The format buffer goes to the SDK empty when no format is given.
            if (!string.IsNullOrEmpty(channelFormat))
            {
                chanFormat.Append(channelFormat);
            }

            // clipId may hold several comma-separated IDs; they are all spotted together.
            int res = SpotClipsByIDString(clipId, trackName, positionSamples, chanFormat);

            if (res == 0)
            {
                StringBuilder errorBuf = new StringBuilder(1024);
                GetLastError(errorBuf, 1024);
            }

            // Any non-zero result counts as success.
            return res != 0;
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Import an audio file into the Pro Tools clip list (Bin)
    /// </summary>
    /// <param name="filepath">Full path to audio file</param>
    /// <param name="locationSamples">Optional location where imported</param>
    /// <param name="clipId">Output: Clip IDs of the imported file</param>
    /// <returns>File ID on success, empty string on failure (clipId is set to empty)</returns>
    public static string ImportAudio(string filepath, long locationSamples, out string clipId)
    {
        string origFilename = "";
        clipId = "";
        
        try
        {
            StringBuilder fileIdBuf = new StringBuilder(1024);
            StringBuilder clipIdBuf = new StringBuilder(1024);
            
            int res = ImportAudio_Native(filepath, locationSamples, fileIdBuf, clipIdBuf);
            
            // The first output buffer holds the file ID. It is what callers get back and what
            // CreateClip expects as fileId.
            if (res != 0)
            {
                origFilename = fileIdBuf.ToString();
                clipId = clipIdBuf.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        
        return origFilename;
    }
    
    /// <summary>
    /// Import an audio file into the Pro Tools clip list (Bin)
    /// </summary>
    /// <param name="filepath">Full path to audio file</param>
    /// <param name="locationSamples">Optional location where imported</param>
    /// <returns>File ID on success, empty string on failure</returns>
    public static string ImportAudio(string filepath, long locationSamples = 0)
    {
        return ImportAudio(filepath, locationSamples, out string _);
    }

    /// <summary>
    /// Import an audio file into the Pro Tools clip list (Bin) only — does NOT place it on any track.
    /// </summary>
    /// <param name="filepath">Full path to the audio file on disk</param>
    /// <returns>True if the import succeeded</returns>
    public static bool ImportAudioToBin(string filepath)
    {
        try
        {
            // A non-empty file ID is the only success test. The clip IDs are discarded.
            string orig = ImportAudio(filepath, 0L, out _);
            if (!string.IsNullOrEmpty(orig))
            {
                Helper.Utils.DeepLogWrite(
                    $"ProToolsSDK.ImportAudioToBin: Imported '{Path.GetFileName(filepath)}' to clip list");
                return true;
            }

            StringBuilder err = new StringBuilder(1024);
            // The last error is read immediately after the failed import, before any other SDK
            // call.
            GetLastError(err, 1024);
            Helper.Utils.DeepLogWrite($"ProToolsSDK.ImportAudioToBin: Failed — {err}");
            return false;
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite("ProToolsSDK.ImportAudioToBin failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Creates a new Pro Tools track with the given name and channel count.
    /// The actual name created is returned via the resultName StringBuilder by the SDK.
    /// Returns the created track name on success, or empty string on failure.
    /// </summary>
    public static string CreateTrack(string trackName, int channelCount)
    {
        try
        {
            // Buffer for the SDK to write the actual track name back into.
            StringBuilder resultName = new StringBuilder(256);
            // The returned name, not the requested one, must be used to address the track
            // afterwards.
            int res = CreateTrack_Native(trackName, channelCount, resultName, resultName.Capacity);
            if (res != 0)
            {
                return resultName.ToString();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }
        return "";
    }
    
    /// <summary>
    /// Create a new audio clip from an existing file ID.
    /// Returns the clip ID on success, and the channel format string via out param.
    /// </summary>
    /// <param name="clipName">Name for the new clip</param>
    /// <param name="fileId">File ID from ImportAudio</param>
    /// <param name="srcStart">Source start in samples</param>
    /// <param name="srcEnd">Source end in samples</param>
    /// <param name="clipStart">Clip start on timeline in samples</param>
    /// <param name="clipEnd">Clip end in samples</param>
    /// <param name="syncPoint">Sync point in samples</param>
    /// <param name="channels">Number of channels</param>
    /// <param name="channelFormat">Channel format string from CreateAudioClips output</param>
    /// <returns>Clip ID on success, empty string on failure</returns>
    public static string CreateClip(string clipName, string fileId, long srcStart, long srcEnd,
        long clipStart, long clipEnd, long syncPoint, int channels, out string channelFormat)
    {
        string clipId = "";
        channelFormat = "";

        try
        {
            StringBuilder clipIdBuf = new StringBuilder(1024);
            StringBuilder chanFmtBuf = new StringBuilder(256);

            int res = CreateAudioClips(clipName, fileId, srcStart, srcEnd, clipStart, clipEnd,
                syncPoint, channels, clipIdBuf, chanFmtBuf);

            // Both outputs are set only on success. On failure the caller sees an empty clip ID
            // and an empty format.
            if (res != 0)
            {
                clipId = clipIdBuf.ToString();
                channelFormat = chanFmtBuf.ToString();
            }
            else
            {
                StringBuilder errorBuf = new StringBuilder(1024);
                GetLastError(errorBuf, 1024);
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite(ex.Message);
        }

        return clipId;
    }
    
    /// <summary>
    /// Spot audio from file to a track at the current timeline position
    /// (or at syncPoint when it is positive).
    ///
    /// trackOffset semantics:
    ///   0 = use the currently selected track
    ///   N = use the track N places after the selected track in the session's track list;
    ///       a new track is created if there is none
    /// </summary>
    /// <param name="filename">Full path to audio file</param>
    /// <param name="regionStart">Start position in samples</param>
    /// <param name="regionStop">End position in samples</param>
    /// <param name="channels">Number of channels</param>
    /// <param name="trackOffset">Track offset from currently selected track (see semantics above)</param>
    /// <param name="syncPoint">Negative: sync/snap marker at its absolute value; positive: timeline position</param>
    /// <param name="stream">Stream flag</param>
    /// <param name="length">File length</param>
    /// <param name="desc">Description / file name</param>
    /// <returns>True on success</returns>
    public static bool SpotAudioRegion(string filename, long regionStart, long regionStop,
        int channels, long trackOffset, long syncPoint, short stream, double length, string desc)
    {
        try
        {
            // Descriptions longer than 225 characters are cut to 225 before use, since desc
            // becomes both the clip name and part of any new track name.
            const int OCTO_MAX_FILE_NAME_LENGTH = 225;
            if (!string.IsNullOrEmpty(desc) && desc.Length > OCTO_MAX_FILE_NAME_LENGTH)
                desc = desc.Substring(0, OCTO_MAX_FILE_NAME_LENGTH);
            // Dots become underscores, so "kick.01.wav" turns into "kick_01_wav". This runs after
            // the length cut, so the length stays the same.
            desc = desc.Replace(".", "_");

            Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Starting spot operation for '{desc}'");
            Helper.Utils.DeepLogWrite($"  File: {filename}");
            Helper.Utils.DeepLogWrite($"  Region: {regionStart} - {regionStop} samples");
            Helper.Utils.DeepLogWrite($"  Sync Point: {syncPoint} samples");

            // Step 1: Import the audio file FIRST.
            string origFilename = ImportAudio(filename, 0L, out string clipIdsFromImport);
            Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Imported clip IDs from import: {clipIdsFromImport}");

            // Import success is judged only by the file ID. Clip IDs returned alongside an empty
            // file ID are ignored.
            if (string.IsNullOrEmpty(origFilename))
            {
                StringBuilder errorBuf = new StringBuilder(1024);
                // The last error is read straight after the failed call and before any other SDK
                // call, so it still describes the import.
                GetLastError(errorBuf, 1024);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Failed to import audio file");
                Helper.Utils.ShowMessage(LogEventType.Error, $"Pro Tools Spot Failed:", errorBuf.ToString());
                return false;
            }

            Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Imported file with ID: {origFilename}");

            // Step 2: Determine sync point.
            long computedSyncPoint = regionStart;
            // Only a negative syncPoint marks a sync/snap marker. For example, -48000 gives a
            // marker at sample 48000. Otherwise the clip's sync point defaults to regionStart. A
            // value of long.MinValue makes Math.Abs throw OverflowException, which ends in the
            // outer catch.
            if (syncPoint < 0)
            {
                computedSyncPoint = Math.Abs(syncPoint);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: File has sync/snap marker at sample {computedSyncPoint}");
            }

            long finalPosition;

            // Determine whether this is a full-file spot (whole file, no snap marker).
            bool isFullFileSpot = regionStart == 0 && (regionStop == (long)length || Math.Abs(length - regionStop) < double.Epsilon);
            bool hasSyncMarker = syncPoint < 0;

            string chanFormat = "";
            string clipIdsFromCreate = "";

            // Step 3: Get the clip IDs to spot.
            if (isFullFileSpot && !string.IsNullOrEmpty(clipIdsFromImport) && !hasSyncMarker)
            {
                // Full file — spot the imported clip IDs directly.
                clipIdsFromCreate = clipIdsFromImport.Replace('\n', ',');
                // Only these channel counts have a format. Any other count, for example 9, falls
                // back to mono and also rewrites channels to 1. That rewritten value is what
                // CreateTrack receives further down.
                switch (channels)
                {
                    case 1:
                        chanFormat = "SFormat_Mono";
                        break;
                    case 2:
                        chanFormat = "SFormat_Stereo";
                        break;
                    case 3:
                        chanFormat = "SFormat_LCR";
                        break;
                    case 4:
                        chanFormat = "SFormat_Quad";
                        break;
                    case 5:
                        chanFormat = "SFormat_5_0";
                        break;
                    case 6:
                        chanFormat = "SFormat_5_1";
                        break;
                    case 7:
                        chanFormat = "SFormat_6_1";
                        break;
                    case 8:
                        chanFormat = "SFormat_7_1";
                        break;
                    case 10:
                        chanFormat = "SFormat_7_1_2";
                        break;
                    case 12:
                        chanFormat = "SFormat_7_1_4";
                        break;
                    case 16:
                        chanFormat = "SFormat_9_1_6";
                        break;
                    default:
                        chanFormat = "SFormat_Mono";
                        channels = 1;
                        break;
                }
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Full file — using imported clip IDs directly: {clipIdsFromCreate}");
            }
            else
            {
                // Region spot or clip with a sync marker — create a clip first.
                clipIdsFromCreate = CreateClip(desc, origFilename, regionStart, regionStop, regionStart, regionStop,
                    computedSyncPoint, channels, out chanFormat);

                // An empty clip ID is the only failure signal from CreateClip. The channel format
                // is ignored in that case.
                if (string.IsNullOrEmpty(clipIdsFromCreate))
                {
                    StringBuilder errorBuf = new StringBuilder(1024);
                    GetLastError(errorBuf, 1024);
                    Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Failed to create audio clip");
                    Helper.Utils.ShowMessage(LogEventType.Error, $"Pro Tools Spot Failed:", errorBuf.ToString());
                    return false;
                }

                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Created clip with ID: {clipIdsFromCreate}, sync point: {computedSyncPoint}");
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Channel format: {chanFormat}");
            }

            // Step 4: Get selected tracks (needed for trackOffset-based track naming below)
            List<string> selectedTracks = GetSelectedTrackNames();
            Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Selected tracks ({selectedTracks.Count}): [{string.Join(" | ", selectedTracks)}]");

            // ── Resolve target track name from selected track + trackOffset ────
            string actualTargetTrackName = "";
            // With no selected track, actualTargetTrackName stays empty and is passed to the spot
            // call as "".
            if (selectedTracks != null && selectedTracks.Count > 0)
            {
                if (trackOffset == 0)
                {
                    // Only the first selected track counts, even when several are selected.
                    actualTargetTrackName = selectedTracks[0];
                    Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: trackOffset=0, using selected track: '{actualTargetTrackName}'");
                }
                else
                {
                    // The session track list is fetched only for a non-zero offset, because only
                    // then is an index needed.
                    string trackJson = GetAllTracksJson();
                    List<string> allTrackNames = new List<string>();
                    if (!string.IsNullOrEmpty(trackJson))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(trackJson);
                            // The expected shape is {"track_list":[{"name":...}]}. Entries without
                            // a name, or with an empty name, are skipped, so indices count named
                            // tracks only. A parse failure leaves the list empty.
                            if (doc.RootElement.TryGetProperty("track_list", out JsonElement tracksArr))
                                foreach (JsonElement t in tracksArr.EnumerateArray())
                                    if (t.TryGetProperty("name", out JsonElement nEl) && !string.IsNullOrEmpty(nEl.GetString()))
                                        allTrackNames.Add(nEl.GetString()!);
                        }
                        catch (Exception exJ) { Helper.Utils.DeepLogWrite("ProToolsSDK.SpotAudioRegion: track list parse failed: " + exJ.Message); }
                    }

                    // A selected track missing from the parsed list gives -1, which forces a new
                    // track below.
                    int selectedTrackIndex = allTrackNames.IndexOf(selectedTracks[0]);
                    // For example, a selected track at index 2 with trackOffset 3 targets index 5.
                    // The offset is cast to int before adding.
                    int targetTrackIndex = selectedTrackIndex >= 0 ? selectedTrackIndex + (int)trackOffset : -1;

                    Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: trackOffset={trackOffset}, selectedIndex={selectedTrackIndex}, targetIndex={targetTrackIndex}, total={allTrackNames.Count}");

                    // An index past the end of the track list, or a negative one, never reuses a
                    // track; a new one is created instead.
                    if (targetTrackIndex >= 0 && targetTrackIndex < allTrackNames.Count)
                    {
                        actualTargetTrackName = allTrackNames[targetTrackIndex];
                        Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Using existing track [{targetTrackIndex}]: {actualTargetTrackName}");
                    }
                    else
                    {
                        // The new track name combines the cleaned description and the offset, for
                        // example "kick_01_wav 2". The channel count is the one after the format
                        // fallback above.
                        string newTrackName = $"{desc} {trackOffset}";
                        actualTargetTrackName = CreateTrack(newTrackName, channels);
                        // If CreateTrack returns nothing, the requested name is used as the spot
                        // target instead.
                        if (string.IsNullOrEmpty(actualTargetTrackName))
                            actualTargetTrackName = newTrackName;
                        Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Created new track: {actualTargetTrackName}");
                    }
                }
            }
            else
            {
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: No tracks selected, will spot to default track");
            }

            // Step 5: Spot the audio
            if (syncPoint <= 0)
            {
                StringBuilder cursorBuf = new StringBuilder(64);
                // Here success is checked as == 1, not as non-zero. A failed read spots at sample
                // 0. Text that is not a number makes long.Parse throw, which ends in the outer
                // catch.
                finalPosition = GetCurrentTimelinePosition(cursorBuf, cursorBuf.Capacity) == 1
                    ? long.Parse(cursorBuf.ToString())
                    : 0;
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Spotting at cursor position: {finalPosition}" +
                    (hasSyncMarker ? $" (clip sync/snap marker at {computedSyncPoint} will align here)" : ""));
            }
            else
            {
                finalPosition = syncPoint;
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Multi-file position: {finalPosition}");
            }

            // All clip IDs go in one spot call with one channel format.
            bool lastSpotResult = SpotClipToTrack(clipIdsFromCreate, actualTargetTrackName, finalPosition, chanFormat);
            
            if (!lastSpotResult)
            {
                StringBuilder errorBuf = new StringBuilder(1024);
                GetLastError(errorBuf, 1024);
                Helper.Utils.DeepLogWrite($"ProToolsSDK.SpotAudioRegion: Failed to spot clip to timeline");
                Helper.Utils.ShowMessage(LogEventType.Error, $"Pro Tools Spot Failed:", errorBuf.ToString());
                return false;
            }
            
            Helper.Utils.DeepLogWrite(
                $"ProToolsSDK.SpotAudioRegion: Successfully spotted '{desc}' to track '{actualTargetTrackName}' at position {finalPosition}");
            return true;
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite("ProToolsSDK.SpotAudioRegion failed: " + ex.Message);
            Helper.Utils.DeepLogWrite("ProToolsSDK.SpotAudioRegion stack trace: " + ex.StackTrace);
            // Every failure path, including unexpected exceptions, shows a message to the user as
            // well as writing to the log.
            Helper.Utils.ShowMessage(LogEventType.Error, $"Pro Tools Spot Failed:", ex.Message);
            return false;
        }
    }
}
