/*
 * Turns a list of file regions and the spotting options into the text of a Python script that,
 * when run, uses the Resolve scripting module to place those files as audio clips at the timeline
 * playhead. The method joins three parts in order. First comes a fixed head, whose option literals
 * come from elvezoOptions, GetTransferSampleRate and GetEnhancedResolvePathDetection. Next come
 * one descriptions entry and one file_data dict per tuple. Last is a fixed tail that reads those
 * two lists back by key. Besides the tuples, it reads class state, iSoloed and soundPlayer, but
 * only to write deep log lines.
 */
using Avalonia.Controls;
using elvezo.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using elvezo.Helper;
using Avalonia.Threading;
using elvezo.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using elvezo.Tcp;
using FluentAvalonia.UI.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Platform.Storage;
using Avalonia.Data;
using System.Threading.Channels;
using System.Collections.Concurrent;
using ReactiveUI;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.VisualTree;
using elvezo.Database;
using elvezo.Model;
using System.Globalization;
namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Builds the Python 3 script text that spots the given files on the current timeline at
        /// the playhead. It does not run the script. Each tuple holds the file path, its tags, a
        /// description, the region start and end in seconds, and the whole file length in seconds.
        /// When useHandles is true and a region is narrower than its file, the script trims the
        /// clip to that region. When useDescriptionForRegionName is true, the description names
        /// both the media pool clip and the timeline clip; otherwise the file name without its
        /// extension does.
        /// </summary>
        private string CreateResolveSpotScriptWithHandles(List<(string filePath, TagModel tagModel, string description, double startSec, double endSec, double fileLengthSec)> resolveData, bool useHandles, int handlesMode, bool useDescriptionForRegionName)
        {
            // The option is negated. When IsSpotMultipleFilesInLine is true, all files go
            // head-to-tail on the selected track. When it is false, file n goes on the selected
            // track index plus n, and audio tracks are added until that index exists. The value is
            // read once per call and fixed into the script text.
            bool useTrackOffset = !elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine;
            // This is a verbatim string, so each doubled quote becomes a single quote in the
            // script, and """""" comes out as a Python """ docstring. Python is indentation
            // sensitive. Every fragment appended after this one uses eight spaces so that it lands
            // inside the try block of main(). The head ends with the empty descriptions and
            // file_data lists, which the loop below fills. C# booleans are written as the Python
            // literals True and False, and handlesMode is written as a bare integer. In the
            // script, a nonzero handles_mode with handles enabled shifts placement earlier and
            // changes how far head-to-tail placement advances.
            var script = @"#!/usr/bin/env python3
import sys
import os" + GetEnhancedResolvePathDetection() + @"

try:
    import DaVinciResolveScript as dvr_script
except ImportError as e:
    print(f'ERROR: DaVinci Resolve Python module not found: {e}')
    print('Please ensure DaVinci Resolve is installed and scripting is enabled')
    sys.exit(1)

def connect_to_resolve():
    """"""Connect to Resolve.""""""
    try:
        return dvr_script.scriptapp('Resolve')
    except:
        return None

def main():
    original_page = None
    resolve = None
    use_fairlight_api = False

    try:
        # Initialize DaVinci Resolve
        resolve = connect_to_resolve()
        if not resolve:
            print('ERROR: Failed to get Resolve object')
            return False

        # Save current page to restore later
        original_page = resolve.GetCurrentPage()
        print(f'Page: {original_page}')

        project_manager = resolve.GetProjectManager()
        if not project_manager:
            print('ERROR: Failed to get ProjectManager')
            return False

        project = project_manager.GetCurrentProject()
        if not project:
            print('ERROR: No current project')
            return False

        media_pool = project.GetMediaPool()
        if not media_pool:
            print('ERROR: Failed to get MediaPool')
            return False

        media_storage = resolve.GetMediaStorage()
        if not media_storage:
            print('ERROR: Failed to get MediaStorage')
            return False

        # Get current timeline
        timeline = project.GetCurrentTimeline()
        if not timeline:
            print('ERROR: No current timeline - please create or select a timeline')
            return False

        # Get the current playhead position
        current_timecode = timeline.GetCurrentTimecode()
        print('Current playhead timecode: ' + str(current_timecode))
        
        # Convert timecode to frame number for calculation
        tc_parts = current_timecode.split(':')
        fps = 0
        if len(tc_parts) == 4:
            hours, minutes, seconds, frames = map(int, tc_parts)
            # Get actual project framerate
            project_settings = project.GetSetting()
            fps = float(str(project_settings.get('timelineFrameRate', 24.0)).split()[0])
            current_frame = (hours * 3600 + minutes * 60 + seconds) * fps + frames
        else:
            print('WARNING: Could not parse timecode, using frame 0')
            project_settings = project.GetSetting()
            fps = float(str(project_settings.get('timelineFrameRate', 24.0)).split()[0])
            current_frame = 0
        
        print('Current frame: ' + str(current_frame) + ', FPS: ' + str(fps))
        
        # Check audio tracks availability
        audio_track_count = timeline.GetTrackCount('audio')
        print('Timeline has ' + str(audio_track_count) + ' audio tracks')
        
        # Get currently selected track index (0-based)
        try:
            # CRITICAL: Try to detect the actual selected track number
            # This is the key to fixing multi-file track placement
            selected_audio_track = timeline.GetCurrentAudioTrackIndex()
            print('GetCurrentAudioTrackIndex() returned: ' + str(selected_audio_track))
            
            if selected_audio_track >= 0:
                # We got a valid selected track index
                current_track_index = selected_audio_track
                print('Using detected selected audio track: ' + str(current_track_index))
            else:
                # Fallback: no audio track selected or method failed
                current_track_index = 0
                print('No audio track selected, using default: ' + str(current_track_index))
                
        except Exception as e:
            # API method not available or failed
            current_track_index = 0
            print('GetCurrentAudioTrackIndex failed: ' + str(e) + ', using default: 0')
        
        # Check if we can use Fairlight API (single file on Fairlight page)
        is_fairlight_page = (original_page == 'fairlight')

        # Multiple file placement configuration
        use_track_offset = " + (useTrackOffset ? "True" : "False") + @"
        use_handles = " + (useHandles ? "True" : "False") + @"
        handles_mode = " + handlesMode.ToString() + @"
        use_description_for_region_name = " + (useDescriptionForRegionName ? "True" : "False") + @"
        transfer_sample_rate = " + GetTransferSampleRate().ToString() + @"
        print('Multiple file mode: ' + ('Track Offset (different tracks)' if use_track_offset else 'Head-to-Tail (inline)'))
        print('Handles mode: ' + ('Enabled (mode ' + str(handles_mode) + ')' if use_handles else 'Disabled'))
        print('Use description for region name: ' + str(use_description_for_region_name))
        print('Fairlight page: ' + str(is_fairlight_page))
        print('Transfer sample rate: ' + str(transfer_sample_rate))

        # Build descriptions and file data arrays
        descriptions = []
        file_data = []";

            // Each entry appends one description and one file_data dict, in the order of
            // resolveData. The script walks file_data in that same order when it places clips. An
            // empty resolveData still yields a complete script: it finds no valid files, prints an
            // error and exits with code 1.
            foreach (var (filePath, tagModel, description, startSec, endSec, fileLengthSec) in resolveData)
            {
                // The times are passed through unchanged. The logging below records the channel
                // and split state only for diagnosis, and nothing in this loop alters start or end
                // for this target.
                double adjustedStartSec = startSec;
                // The adjusted values, not the originals, are what reach start_seconds and
                // end_seconds below. The script trims only when start_seconds is above zero or
                // end_seconds is below file_length_seconds. All three pass through F3, so a 0.000
                // to 10.000 region of a 10.000 s file is placed whole even with handles on.
                double adjustedEndSec = endSec;
                
                // DEBUG: Log channel compensation decision for this file
                Utils.DeepLogWrite($"Channel Compensation Debug - File: {System.IO.Path.GetFileName(filePath)}");
                // These reads of tagModel, iSoloed and soundPlayer feed only the log. They have no
                // effect on the text written into the script.
                Utils.DeepLogWrite($"Original: start={startSec:F3}s, end={endSec:F3}s, channels={tagModel.channels}");
                // iSoloed comes from the view model rather than from the tuple, so every iteration
                // of one call logs the same value for it.
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModel.isDMixStereo}, isDMixMono={tagModel.isDMixMono}, iSoloed={iSoloed}");
                // Like iSoloed, these split values are class state read once per entry and
                // repeated unchanged for each file. soundPlayer has to be readable whenever this
                // method runs, even though nothing it holds reaches the script.
                Utils.DeepLogWrite($"Split files: _IsSplitFiles={soundPlayer._IsSplitFiles}, SplitCount={soundPlayer.SplitCount}");

                // This line logs that no compensation is applied for this target; the values
                // written below are the adjusted ones, which here equal the originals.
                Utils.DeepLogWrite($"DaVinci Resolve (like Nuendo/REAPER): No compensation applied - start={adjustedStartSec:F3}s, end={adjustedEndSec:F3}s");
                
                // Add description and file data with ADJUSTED times for timeline positioning
                script += $@"
        descriptions.append(""{description.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")}"")";
                
                // Convert to seconds with 3 decimal place precision
                string inSeconds = adjustedStartSec.ToString("F3", CultureInfo.InvariantCulture);
                // InvariantCulture keeps '.' as the decimal separator whatever the user's locale
                // is. Under a comma culture 1.5 would come out as 1,500, which would break the
                // dict literal that these values are pasted into. F3 rounds to milliseconds, so
                // 12.3456 is written as 12.346.
                string outSeconds = adjustedEndSec.ToString("F3", CultureInfo.InvariantCulture);
                // The script uses the full file length as a fallback. It becomes the duration when
                // end minus start is zero or negative, and the head-to-tail advance when no handle
                // frames are set. For example, 10.000 s at 24 fps advances placement by 240
                // frames.
                string lengthSeconds = fileLengthSec.ToString("F3", CultureInfo.InvariantCulture);

                // Escaping replaces backslashes first, so the backslashes added later for quotes,
                // CR and LF are not doubled again. For example, C:\a\b becomes "C:\\a\\b" in the
                // script, and a description with a line break stays on one line inside its Python
                // string literal. Without this, a quote or newline in a path or description would
                // end the literal and the generated script would not parse. The dict keys here are
                // the names the script reads back: file_path, description, start_seconds,
                // end_seconds and file_length_seconds. Renaming one means changing every lookup in
                // the script tail below.
                script += $@"
        file_data.append({{
                'file_path': ""{filePath.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")}"",
                'description': ""{description.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")}"",
                'start_seconds': {inSeconds},
                'end_seconds': {outSeconds},
                'file_length_seconds': {lengthSeconds}
        }})";
            }

            // The tail keeps only paths that exist, in their original order, then takes one of two
            // routes. On the Fairlight page with one file, or in inline mode, it inserts each file
            // whole, using the sample count from its WAV header. After each success it advances by
            // duration times fps, so 96000 samples at 48000 Hz and 24 fps moves 48 frames.
            // Otherwise it imports to the media pool and pairs clips with valid_file_data by
            // position. With handles, a 2.0 to 5.0 s region at 25 fps sends startFrame 50 and
            // endFrame 125.
            script += @"
        
        # Filter existing files and import to media pool
        valid_files = []
        valid_file_data = []
        for data in file_data:
            if os.path.exists(data['file_path']):
                valid_files.append(data['file_path'])
                valid_file_data.append(data)
                print('Adding: ' + data['file_path'])
            else:
                print('WARNING: File not found: ' + data['file_path'])
        
        if not valid_files:
            print('ERROR: No valid files to spot')
            return False

        # Use Fairlight API when on Fairlight page AND (single file OR inline mode)
        # Only switch away for track offset mode with multiple files
        is_single_file = (len(valid_files) == 1)
        is_inline_mode = not use_track_offset
        use_fairlight_api = is_fairlight_page and (is_single_file or is_inline_mode)

        if use_fairlight_api:
            # FAST PATH: Use Fairlight API directly without importing to media pool
            # Works for single file OR multiple files in inline (head-to-tail) mode
            print('=== FAST FAIRLIGHT PATH ===')
            import wave

            # Ensure we have an audio track to work with
            audio_track_count = timeline.GetTrackCount('audio')
            print('Audio tracks: ' + str(audio_track_count))
            if audio_track_count == 0:
                print('No audio tracks, creating one...')
                timeline.AddTrack('audio')
                audio_track_count = 1

            # Note: Resolve's Fairlight API requires a track to be manually selected
            # There's no scripting API to select a track programmatically
            # If InsertAudioToCurrentTrackAtPlayhead fails, we'll need to use AppendToTimeline instead

            # Get timeline frame rate for playhead calculations
            project_settings = project.GetSetting()
            fps_val = project_settings.get('timelineFrameRate', 24)
            if isinstance(fps_val, str):
                fps = float(fps_val.split()[0])
            else:
                fps = float(fps_val) if fps_val else 24.0
            print('Timeline FPS: ' + str(fps))

            # Get starting playhead position - we track and set it ourselves
            # because the API moves playhead unpredictably
            start_tc = timeline.GetCurrentTimecode()
            tc_parts = start_tc.split(':')
            if len(tc_parts) == 4:
                h, m, s, f = map(int, tc_parts)
                next_insert_frame = int((h * 3600 + m * 60 + s) * fps + f)
            else:
                next_insert_frame = 0
            print('Starting at: ' + start_tc + ' (frame ' + str(next_insert_frame) + ')')

            # Process all files using Fairlight API
            fairlight_success_count = 0
            for file_index, data in enumerate(valid_file_data):
                file_path = data['file_path']

                # Get actual sample rate and frame count from source file
                try:
                    with wave.open(file_path, 'rb') as wav:
                        file_sample_rate = wav.getframerate()
                        file_num_frames = wav.getnframes()
                        file_duration = file_num_frames / file_sample_rate
                    print('Processing file ' + str(file_index + 1) + '/' + str(len(valid_file_data)) + ': ' + os.path.basename(file_path))
                    print('  File: ' + str(file_sample_rate) + 'Hz, ' + str(file_num_frames) + ' samples, ' + str(file_duration) + 's')
                except Exception as e:
                    file_sample_rate = transfer_sample_rate
                    duration_seconds = data['end_seconds'] - data['start_seconds']
                    if duration_seconds <= 0:
                        duration_seconds = data['file_length_seconds']
                    file_num_frames = int(duration_seconds * file_sample_rate)
                    file_duration = duration_seconds
                    print('Processing file ' + str(file_index + 1) + '/' + str(len(valid_file_data)) + ': ' + os.path.basename(file_path))
                    print('  Fallback: ' + str(file_sample_rate) + 'Hz, ' + str(file_num_frames) + ' samples')

                # Set playhead to exact position for this clip
                nh = int(next_insert_frame // (fps * 3600))
                nm = int((next_insert_frame % (fps * 3600)) // (fps * 60))
                ns = int((next_insert_frame % (fps * 60)) // fps)
                nf = int(next_insert_frame % fps)
                target_tc = f'{nh:02d}:{nm:02d}:{ns:02d}:{nf:02d}'
                timeline.SetCurrentTimecode(target_tc)

                # Insert the clip at current playhead
                # Debug: Check if the method exists and what it expects
                print('  Calling InsertAudioToCurrentTrackAtPlayhead with:')
                print('    file_path: ' + file_path)
                print('    startOffset: 0')
                print('    duration: ' + str(file_num_frames))

                try:
                    fairlight_result = project.InsertAudioToCurrentTrackAtPlayhead(file_path, 0, file_num_frames)
                    print('  Inserted at ' + target_tc + ': ' + str(fairlight_result))
                except Exception as api_error:
                    print('  API Exception: ' + str(api_error))
                    fairlight_result = False

                if fairlight_result:
                    fairlight_success_count += 1
                    # Calculate where next clip should go (head-to-tail)
                    clip_video_frames = int(file_duration * fps)
                    next_insert_frame += clip_video_frames
                    print('  Next clip at frame ' + str(next_insert_frame))
                else:
                    print('  FAILED')

            if fairlight_success_count > 0:
                # Set playhead to end of last clip (only for multiple clips)
                if fairlight_success_count > 1:
                    nh = int(next_insert_frame // (fps * 3600))
                    nm = int((next_insert_frame % (fps * 3600)) // (fps * 60))
                    ns = int((next_insert_frame % (fps * 60)) // fps)
                    nf = int(next_insert_frame % fps)
                    end_tc = f'{nh:02d}:{nm:02d}:{ns:02d}:{nf:02d}'
                    timeline.SetCurrentTimecode(end_tc)
                    print('SUCCESS: Placed ' + str(fairlight_success_count) + ' clips, playhead at ' + end_tc)
                else:
                    print('SUCCESS: Placed 1 clip')
                return True
            else:
                # Fairlight API failed - fall back to standard path but signal to show user message
                print('FAIRLIGHT_NO_TRACK_SELECTED')
                print('Falling back to Edit page spotting...')
                use_fairlight_api = False  # Reset so we use standard path

        # Standard path: Import to media pool first
        print('Attempting to import ' + str(len(valid_files)) + ' files to media pool...')
        for file_path in valid_files:
            print('  File: ' + file_path)

        imported_clips = media_storage.AddItemListToMediaPool(valid_files)
        print('AddItemListToMediaPool returned: ' + str(imported_clips))
        print('Type: ' + str(type(imported_clips)))
        if imported_clips:
            print('Length: ' + str(len(imported_clips)))
        
        if not imported_clips:
            print('ERROR: Failed to import files to media pool')
            print('Trying individual file import...')
            
            # Try importing files one by one for better error reporting
            imported_clips = []
            imported_file_data = []
            for file_path, file_entry in zip(valid_files, valid_file_data):
                try:
                    print('Attempting single import: ' + file_path)
                    single_import = media_storage.AddItemListToMediaPool([file_path])
                    if single_import:
                        imported_clips.extend(single_import)
                        imported_file_data.append(file_entry)
                        print('SUCCESS: Individual import worked for ' + file_path)
                    else:
                        print('FAILED: Individual import also failed for ' + file_path)
                        
                        # Try alternative import methods
                        print('Trying alternative: AddItemsToMediaPool...')
                        try:
                            alt_import = media_pool.ImportMedia([file_path])
                            if alt_import:
                                imported_clips.extend(alt_import)
                                imported_file_data.append(file_entry)
                                print('SUCCESS: ImportMedia worked for ' + file_path)
                            else:
                                print('FAILED: ImportMedia also failed for ' + file_path)
                        except Exception as e2:
                            print('EXCEPTION with ImportMedia: ' + str(e2))
                            
                except Exception as e:
                    print('EXCEPTION during individual import of ' + file_path + ': ' + str(e))
            
            valid_file_data = imported_file_data
            if not imported_clips:
                print('ERROR: All import methods failed')
                return False
        
        print('Final result: Imported ' + str(len(imported_clips)) + ' clips to media pool')

        # PROCESS FILES ONE BY ONE WITH HANDLE LOGIC
        print('=== PROCESSING FILES WITH HANDLE LOGIC ===')
        placement_frame = current_frame  # Start at playhead position
        track_index = current_track_index  # Start from currently selected track (0-based)
        
        successfully_placed = 0
        
        for file_index, (clip, data) in enumerate(zip(imported_clips, valid_file_data)):
            print('Processing file ' + str(file_index + 1) + '/' + str(len(imported_clips)) + ': ' + data['file_path'])
            
            # Debug: Check if clip is valid
            if clip is None:
                print('ERROR: Clip ' + str(file_index + 1) + ' is None')
                continue
            
            print('Clip ' + str(file_index + 1) + ' type: ' + str(type(clip)))
            
            # OPTION 2: Set custom media pool clip properties (MediaPoolItem.SetClipProperty)
            try:
                if use_description_for_region_name:
                    custom_clip_name = data['description']
                else:
                    # Use filename without extension
                    custom_clip_name = os.path.splitext(os.path.basename(data['file_path']))[0]
                clip.SetClipProperty('Clip Name', custom_clip_name)
                print('CUSTOM PROPERTY: Set media pool clip name to: ' + custom_clip_name)
            except Exception as e:
                print('Warning: Could not set media pool clip property: ' + str(e))
            
            # Calculate target timecode for this clip
            if placement_frame != current_frame:
                # Convert frame back to timecode
                total_frames = placement_frame
                hours = total_frames // (fps * 3600)
                minutes = (total_frames % (fps * 3600)) // (fps * 60)
                seconds = (total_frames % (fps * 60)) // fps
                frames_part = total_frames % fps
                target_timecode = f'{int(hours):02d}:{int(minutes):02d}:{int(seconds):02d}:{int(frames_part):02d}'
            else:
                target_timecode = current_timecode
            
            print('Placing at frame ' + str(placement_frame) + ' (timecode: ' + target_timecode + ')')
            
            # Set timeline cursor to target position
            timeline.SetCurrentTimecode(target_timecode)
            
            # Try to place individual clip at playhead position with handles
            try:
                # Debug: Validate clip before insertion
                if not clip:
                    print('ERROR: Invalid clip object for file ' + str(file_index + 1))
                    continue
                
                # Determine target track based on mode
                if use_track_offset:
                    # Track offset mode: each file on separate track starting from selected track
                    # Use the detected selected track index as the base
                    target_track = current_track_index + file_index
                    print('Calculated track index: ' + str(current_track_index) + ' + ' + str(file_index) + ' = ' + str(target_track))
                    
                    # Ensure track exists - create new tracks if needed
                    while target_track >= audio_track_count:
                        # Add new audio track
                        timeline.AddTrack('audio')
                        audio_track_count += 1
                        print('Added new audio track. Total tracks: ' + str(audio_track_count))
                else:
                    # Head-to-tail mode: all files on same track (current selected track)
                    target_track = current_track_index
                
                # Calculate actual placement frame considering handles for User Definable mode
                actual_placement_frame = placement_frame
                if use_handles and handles_mode != 0 and (data['start_seconds'] > 0 or data['end_seconds'] < data['file_length_seconds']):
                    # For User Definable handles, we need to place the clip earlier by the handle amount
                    # so that the region content starts at the intended playhead position
                    handle_offset_frames = data['start_seconds'] * (fps if fps > 0 else 30.0)
                    actual_placement_frame = placement_frame - handle_offset_frames
                    print('User Definable handles: Placing clip ' + str(handle_offset_frames) + ' frames earlier to account for handle padding')
                
                # Create clipInfo dictionary for AppendToTimeline with handle support
                # NOTE: trackIndex for AppendToTimeline is 1-based!
                clip_info = {
                    'mediaPoolItem': clip,
                    'mediaType': 2,  # Audio only (1=video, 2=audio, 3=both)
                    'trackIndex': target_track + 1,  # Convert 0-based to 1-based for API
                    'recordFrame': int(actual_placement_frame)  # Must be integer
                }
                
                # Add handle information if using handles
                if use_handles and (data['start_seconds'] > 0 or data['end_seconds'] < data['file_length_seconds']):
                    # Convert seconds to frames for DaVinci Resolve API - keep as floats for maximum precision
                    start_frame = data['start_seconds'] * (fps if fps > 0 else 30.0)
                    end_frame = data['end_seconds'] * (fps if fps > 0 else 30.0)
                    
                    clip_info['startFrame'] = start_frame
                    clip_info['endFrame'] = end_frame
                    
                    print('Handle mode: Using startFrame=' + str(start_frame) + ', endFrame=' + str(end_frame))
                    print('Region: ' + str(data['start_seconds']) + 's to ' + str(data['end_seconds']) + 's')
                    print('Precise calculation: start=' + str(data['start_seconds'] * 30.0) + ', end=' + str(data['end_seconds'] * 30.0))
                print('Attempting to place clip...')
                print('ClipInfo: track=' + str(target_track + 1) + ' (1-based), frame=' + str(int(actual_placement_frame)))

                # Use Fairlight API when on Fairlight page AND (single file OR inline mode)
                # use_fairlight_api was already set above before the loop
                result = None
                use_fairlight_api_for_clip = False  # Track if Fairlight API was actually used for this clip

                if use_fairlight_api:
                    # Use project.InsertAudioToCurrentTrackAtPlayhead(mediaPath, startOffsetInSamples, durationInSamples)
                    # This inserts directly at playhead on selected track without switching pages
                    file_path = data['file_path']
                    sample_rate = 48000  # Standard audio sample rate

                    # Calculate start offset and duration in samples
                    start_offset_samples = int(data['start_seconds'] * sample_rate)
                    duration_seconds = data['end_seconds'] - data['start_seconds']
                    if duration_seconds <= 0:
                        duration_seconds = data['file_length_seconds']
                    duration_samples = int(duration_seconds * sample_rate)

                    print('Using Fairlight InsertAudioToCurrentTrackAtPlayhead API')
                    print('File: ' + file_path)
                    print('StartOffset: ' + str(start_offset_samples) + ' samples (' + str(data['start_seconds']) + 's)')
                    print('Duration: ' + str(duration_samples) + ' samples (' + str(duration_seconds) + 's)')

                    fairlight_result = project.InsertAudioToCurrentTrackAtPlayhead(file_path, start_offset_samples, duration_samples)
                    print('Fairlight API result: ' + str(fairlight_result))

                    if fairlight_result:
                        result = [True]  # Normalize to list for consistent handling
                        use_fairlight_api_for_clip = True  # Mark that we actually used Fairlight API
                    else:
                        print('Fairlight API returned False, falling back to AppendToTimeline')
                        result = media_pool.AppendToTimeline([clip_info])
                        print('AppendToTimeline fallback result: ' + str(result))
                else:
                    # Use AppendToTimeline for multiple files or Edit page
                    # Debug: Print clip info to understand what we're sending
                    print('clip object: ' + str(clip))
                    if hasattr(clip, 'GetName'):
                        print('clip name: ' + str(clip.GetName()))

                    result = media_pool.AppendToTimeline([clip_info])
                    print('AppendToTimeline result: ' + str(result))

                    # If AppendToTimeline with clip_info fails, try simpler approach
                    if not result or len(result) == 0 or result[0] is None:
                        print('AppendToTimeline with clip_info failed, trying simpler append...')
                        # Try just the mediaPoolItem without extra parameters
                        simple_result = media_pool.AppendToTimeline([clip])
                        print('Simple AppendToTimeline result: ' + str(simple_result))
                        if simple_result and len(simple_result) > 0 and simple_result[0] is not None:
                            result = simple_result

                if result and len(result) > 0 and result[0] is not None:
                    print('SUCCESS: Placed clip ' + str(file_index + 1) + ' at frame ' + str(placement_frame))
                    successfully_placed += 1

                    # OPTION 1: Set custom timeline clip name (TimelineItem.SetName) - only for AppendToTimeline result
                    if not use_fairlight_api_for_clip:
                        try:
                            timeline_item = result[0]  # Get the first (and typically only) timeline item
                            if use_description_for_region_name:
                                custom_timeline_name = data['description']
                            else:
                                # Use filename without extension
                                custom_timeline_name = os.path.splitext(os.path.basename(data['file_path']))[0]
                            timeline_item.SetName(custom_timeline_name)
                            print('CUSTOM NAME: Set timeline clip name to: ' + custom_timeline_name)
                        except Exception as e:
                            print('Warning: Could not set timeline clip name: ' + str(e))
                    
                    # Calculate next placement position
                    try:
                        if use_handles and 'startFrame' in clip_info and 'endFrame' in clip_info:
                            # Use actual handle duration for offset calculation
                            clip_duration_frames = clip_info['endFrame'] - clip_info['startFrame']
                        else:
                            # Use default duration or file length
                            clip_duration_frames = data['file_length_seconds'] * fps
                        
                        print('Using clip duration: ' + str(clip_duration_frames) + ' frames')
                        
                        # Calculate next placement position
                        if use_track_offset:
                            # Track offset mode: next clip goes on next track, same time
                            print('Next clip will go on track index ' + str(current_track_index + file_index + 1))
                        else:
                            # Head-to-tail mode: next clip goes after this one on same track
                            if use_handles and handles_mode != 0:
                                # For User Definable handles, offset by the region length (start + length)
                                # to match SpotNuendo/SpotReaper behavior for next clip placement
                                offset_frames = (data['start_seconds'] + (data['end_seconds'] - data['start_seconds'])) * fps
                                placement_frame += offset_frames
                                print('User Definable handles: Next clip offset by ' + str(offset_frames) + ' frames (region length)')
                            else:
                                # Normal mode: offset by clip duration
                                placement_frame += clip_duration_frames
                                print('Next clip will go at frame ' + str(placement_frame) + ' (offset by ' + str(clip_duration_frames) + ' frames)')
                            
                    except Exception as e:
                        print('Warning: Could not calculate next position: ' + str(e))
                        # Use default offset
                        if not use_track_offset:
                            placement_frame += fps  # Default 1 second offset

                else:
                    print('ERROR: AppendToTimeline failed for clip ' + str(file_index + 1))
                    print('  clip_info was: ' + str(clip_info))
                    # Still advance placement_frame so next clip doesn't overlap if we recover
                    if not use_track_offset:
                        clip_duration_frames = data['file_length_seconds'] * fps
                        placement_frame += clip_duration_frames
                        print('  Advancing to frame ' + str(placement_frame) + ' for next attempt')

            except Exception as e:
                print('Error placing clip ' + str(file_index + 1) + ': ' + str(e))
                continue

        # Set playhead to end of last clip (only when more than 1 clip placed on Edit page)
        if successfully_placed > 1 and not use_track_offset:
            nh = int(placement_frame // (fps * 3600))
            nm = int((placement_frame % (fps * 3600)) // (fps * 60))
            ns = int((placement_frame % (fps * 60)) // fps)
            nf = int(placement_frame % fps)
            end_tc = f'{int(nh):02d}:{int(nm):02d}:{int(ns):02d}:{int(nf):02d}'
            timeline.SetCurrentTimecode(end_tc)
            print('Playhead moved to end of clips: ' + end_tc)

        if successfully_placed > 0:
            print('SUCCESS: Placed ' + str(successfully_placed) + '/' + str(len(imported_clips)) + ' clips using ' +
                  ('track offset' if use_track_offset else 'head-to-tail') + ' mode with ' +
                  ('handles' if use_handles else 'full files'))
            return True
        else:
            print('ERROR: Failed to place any clips')
            return False

    except Exception as e:
        print('ERROR: Exception in spot script: ' + str(e))
        return False

    finally:
        # Restore original page only when we used AppendToTimeline (which switches to Edit page)
        # If we used Fairlight API, we never left the Fairlight page so no restore needed
        if not use_fairlight_api and original_page and resolve:
            try:
                current_page = resolve.GetCurrentPage()
                if current_page != original_page:
                    resolve.OpenPage(original_page)
                    print('Restored page to: ' + original_page)
            except Exception as e:
                print('Warning: Could not restore page: ' + str(e))

if __name__ == '__main__':
    success = main()
    sys.exit(0 if success else 1)
";

            // The returned text is complete and self-contained. When run, it exits with 0 if at
            // least one clip was placed and 1 otherwise, including when Resolve, the project, the
            // timeline or every file is unavailable.
            return script;
        }
    }
}
