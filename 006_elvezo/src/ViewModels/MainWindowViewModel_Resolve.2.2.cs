using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#if MAC_BUILD
using MonoMac.AppKit;
using MonoMac.Foundation;
#endif

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveUI.ReactiveObject
    {
        private string CreateResolveSpotScript(List<string> filePaths)
        {
            bool spotMultipleFilesInMultipleTracks = !elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine;
            string script = @"#!/usr/bin/env python3
import sys
import os" + GetEnhancedResolvePathDetection() + @"

try:
    import DaVinciResolveScript as dvr_script
except ImportError as e:
    print(f'ERROR: DaVinci Resolve Python module not found: {e}')
    print('Please ensure DaVinci Resolve is installed and scripting is enabled')
    sys.exit(1)

def main():
    try:
        # Initialize DaVinci Resolve
        resolve = dvr_script.scriptapp('Resolve')
        if not resolve:
            print('ERROR: Failed to get Resolve object')
            return False
            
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
        if len(tc_parts) == 4:
            hours, minutes, seconds, frames = map(int, tc_parts)
            # Get actual project framerate
            project_settings = project.GetSetting()
            fps = float(project_settings.get('timelineFrameRate', 24.0))
            current_frame = (hours * 3600 + minutes * 60 + seconds) * fps + frames
        else:
            print('WARNING: Could not parse timecode, using frame 0')
            project_settings = project.GetSetting()
            fps = float(project_settings.get('timelineFrameRate', 24.0))
            current_frame = 0
        
        print('Current frame: ' + str(current_frame) + ', FPS: ' + str(fps))
        
        # Check audio tracks availability
        audio_track_count = timeline.GetTrackCount('audio')
        print('Timeline has ' + str(audio_track_count) + ' audio tracks')
        
        # Get currently selected track index (0-based)
        try:
            # Keep it simple - the API track detection isn't working reliably
            current_track_index = 0  # This means 'selected track' in DaVinci API
            print('Using track index 0 (selected track) for base positioning')
        except:
            current_track_index = 0
            print('Using default track index: 0')
        
        # Multiple file placement configuration
        use_track_offset = " + (spotMultipleFilesInMultipleTracks ? "True" : "False") + @"
        print('Multiple file mode: ' + ('Track Offset (different tracks)' if use_track_offset else 'Head-to-Tail (inline)'))
        
        # Import files to media pool first
        file_paths = [";

            foreach (string filePath in filePaths)
            {
                script += $"\n            {JsonConvert.SerializeObject(filePath)},";
            }
            
            script = script.TrimEnd(','); // Remove trailing comma
            script += @"
        ]
        
        # Filter existing files
        valid_files = []
        for file_path in file_paths:
            if os.path.exists(file_path):
                valid_files.append(file_path)
                print('Adding: ' + file_path)
            else:
                print('WARNING: File not found: ' + file_path)
        
        if not valid_files:
            print('ERROR: No valid files to spot')
            return False
        
        # Import to media pool
        imported_clips = media_storage.AddItemListToMediaPool(valid_files)
        
        if not imported_clips:
            print('ERROR: Failed to import files to media pool')
            return False
        
        print('Imported ' + str(len(imported_clips)) + ' clips to media pool')
        
        # PROCESS FILES ONE BY ONE WITH PROPER OFFSET LOGIC
        print('=== PROCESSING FILES WITH OFFSET LOGIC ===')
        
        placement_frame = current_frame  # Start at playhead position
        track_index = current_track_index  # Start from currently selected track (0-based)
        
        successfully_placed = 0
        
        for file_index, clip in enumerate(imported_clips):
            print('Processing file ' + str(file_index + 1) + '/' + str(len(imported_clips)) + ': ' + valid_files[file_index])
            
            # Debug: Check if clip is valid
            if clip is None:
                print('ERROR: Clip ' + str(file_index + 1) + ' is None')
                continue
            
            print('Clip ' + str(file_index + 1) + ' type: ' + str(type(clip)))
            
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
            
            # Try to place individual clip at playhead position
            try:
                # Debug: Validate clip before insertion
                if not clip:
                    print('ERROR: Invalid clip object for file ' + str(file_index + 1))
                    continue
                
                # Determine target track based on mode
                if use_track_offset:
                    # Track offset mode: PROBLEM - we need to detect the actual selected track number
                    # Since GetCurrentAudioTrackIndex() doesn't work, use a different approach
                    if file_index == 0:
                        # First file: use 0 which means 'selected track'
                        target_track = 0
                    else:
                        # Subsequent files: THIS IS THE PROBLEM - we don't know the base track
                        # For now, force files to consecutive tracks starting from track 0
                        # This will place files on tracks 0,1,2,3... (tracks 1,2,3,4...)
                        target_track = file_index
                    print('Track offset mode - file ' + str(file_index + 1) + ' -> trackIndex: ' + str(target_track))
                    
                    # Ensure track exists - create new tracks if needed
                    while target_track >= audio_track_count:
                        # Add new audio track
                        timeline.AddTrack('audio')
                        audio_track_count += 1
                        print('Added new audio track. Total tracks: ' + str(audio_track_count))
                else:
                    # Head-to-tail mode: all files on same track (selected track)
                    target_track = 0  # Always use 0 which means 'selected track'
                    print('Head-to-tail mode - all files -> trackIndex: 0 (selected track)')
                
                # Create clipInfo dictionary for AppendToTimeline - this is the correct DaVinci Resolve API
                clip_info = {
                    'mediaPoolItem': clip,
                    'mediaType': 2,  # Audio only (1=video, 2=audio, 3=both)
                    'trackIndex': target_track,
                    'recordFrame': placement_frame  # Place at current playhead position
                }
                
                print('Attempting to place clip using AppendToTimeline...')
                print('ClipInfo: track=' + str(target_track) + ' (0-based), frame=' + str(placement_frame))
                
                # Use AppendToTimeline with clipInfo - this is the correct DaVinci Resolve API method
                result = media_pool.AppendToTimeline([clip_info])
                print('AppendToTimeline result: ' + str(result) + ', type: ' + str(type(result)))
                
                if result and len(result) > 0:
                    print('SUCCESS: Placed clip ' + str(file_index + 1) + ' at frame ' + str(placement_frame))
                    successfully_placed += 1
                    
                    # Calculate next placement position with simple fixed duration
                    try:
                        # Use default 1 second duration for offset calculation
                        clip_duration_frames = fps  # Default 1 second
                        print('Using default clip duration: ' + str(clip_duration_frames) + ' frames (1 second)')
                        
                        # Calculate next placement position
                        if use_track_offset:
                            # Track offset mode: next clip goes on next track, same time
                            # track_index is automatically incremented by target_track calculation above
                            print('Next clip will go on track index ' + str(current_track_index + file_index + 1))
                        else:
                            # Head-to-tail mode: next clip goes after this one on same track
                            placement_frame += clip_duration_frames
                            # track_index stays the same
                            print('Next clip will go at frame ' + str(placement_frame) + ' (offset by ' + str(clip_duration_frames) + ' frames)')
                            
                    except Exception as e:
                        print('Warning: Could not calculate next position: ' + str(e))
                        # Use default offset
                        if not use_track_offset:
                            placement_frame += fps  # Default 1 second offset
                    
                else:
                    print('ERROR: AppendToTimeline failed for clip ' + str(file_index + 1))
                        
            except Exception as e:
                print('Error placing clip ' + str(file_index + 1) + ': ' + str(e))
                continue
        
        if successfully_placed > 0:
            print('SUCCESS: Placed ' + str(successfully_placed) + '/' + str(len(imported_clips)) + ' clips using ' + 
                  ('track offset' if use_track_offset else 'head-to-tail') + ' mode')
            return True
        else:
            print('ERROR: Failed to place any clips')
            return False
            
    except Exception as e:
        print('ERROR: Exception in spot script: ' + str(e))
        return False

if __name__ == '__main__':
    success = main()
    sys.exit(0 if success else 1)
";
            
            return script;
        }
        
        private string CreateResolveSpotScriptWithHandles(List<(string filePath, TagModel Tag, string Description, double startSeconds, double endSeconds, double fileDuration)> resolveData, bool useHandles, int handlesMode, bool useDescriptionForRegionName)
        {
            bool spotMultipleFilesInMultipleTracks = !elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine;
            string script = @"#!/usr/bin/env python3
import sys
import os" + GetEnhancedResolvePathDetection() + @"

try:
    import DaVinciResolveScript as dvr_script
except ImportError as e:
    print(f'ERROR: DaVinci Resolve Python module not found: {e}')
    print('Please ensure DaVinci Resolve is installed and scripting is enabled')
    sys.exit(1)

def main():
    try:
        # Initialize DaVinci Resolve
        resolve = dvr_script.scriptapp('Resolve')
        if not resolve:
            print('ERROR: Failed to get Resolve object')
            return False
            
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
            fps = float(project_settings.get('timelineFrameRate', 24.0))
            current_frame = (hours * 3600 + minutes * 60 + seconds) * fps + frames
        else:
            print('WARNING: Could not parse timecode, using frame 0')
            project_settings = project.GetSetting()
            fps = float(project_settings.get('timelineFrameRate', 24.0))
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
        
        # Multiple file placement configuration
        use_track_offset = " + (spotMultipleFilesInMultipleTracks ? "True" : "False") + @"
        use_handles = " + (useHandles ? "True" : "False") + @"
        handles_mode = " + handlesMode + @"
        use_description_for_region_name = " + (useDescriptionForRegionName ? "True" : "False") + @"
        print('Multiple file mode: ' + ('Track Offset (different tracks)' if use_track_offset else 'Head-to-Tail (inline)'))
        print('Handles mode: ' + ('Enabled (mode ' + str(handles_mode) + ')' if use_handles else 'Disabled'))
        print('Use description for region name: ' + str(use_description_for_region_name))
        
        # Build descriptions and file data arrays
        descriptions = []
        file_data = []";

            foreach (var (filePath, Tag, Description, startSeconds, endSeconds, fileDuration) in resolveData)
            {
                double adjustedStartSeconds = startSeconds;
                double adjustedEndSeconds = endSeconds;
                
                // Log timing and channel details; no timing compensation is applied
                Utils.DeepLogWrite($"Channel Compensation Debug - File: {System.IO.Path.GetFileName(filePath)}");
                Utils.DeepLogWrite($"Original: start={startSeconds:F3}s, end={endSeconds:F3}s, channels={Tag.channels}");
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={Tag.isDMixStereo}, isDMixMono={Tag.isDMixMono}, iSoloed={iSoloed}");
                Utils.DeepLogWrite($"Split files: _IsSplitFiles={soundPlayer._IsSplitFiles}, SplitCount={soundPlayer.SplitCount}");
                
                Utils.DeepLogWrite($"DaVinci Resolve (like Nuendo/REAPER): No compensation applied - start={adjustedStartSeconds:F3}s, end={adjustedEndSeconds:F3}s");
                
                script += $"\n        descriptions.append({JsonConvert.SerializeObject(Description)})";
                script += FormattableString.Invariant($@"
        file_data.append({{
                'file_path': {JsonConvert.SerializeObject(filePath)},
                'description': {JsonConvert.SerializeObject(Description)},
                'start_seconds': {adjustedStartSeconds:F3},
                'end_seconds': {adjustedEndSeconds:F3},
                'length_seconds': {adjustedEndSeconds - adjustedStartSeconds:F3},
                'file_length_seconds': {fileDuration:F3}
        }})");
            }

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
        
        # Import to media pool with detailed debugging
        print('Attempting to import ' + str(len(valid_files)) + ' files to media pool...')
        for file_path in valid_files:
            print('  File: ' + file_path)
            print('  Size: ' + str(os.path.getsize(file_path)) + ' bytes')
            print('  Readable: ' + str(os.access(file_path, os.R_OK)))
            print('  Extension: ' + os.path.splitext(file_path)[1])
        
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
            imported_data = []
            for file_path, data in zip(valid_files, valid_file_data):
                try:
                    print('Attempting single import: ' + file_path)
                    single_import = media_storage.AddItemListToMediaPool([file_path])
                    if single_import:
                        imported_clips.extend(single_import)
                        imported_data.append(data)
                        print('SUCCESS: Individual import worked for ' + file_path)
                    else:
                        print('FAILED: Individual import also failed for ' + file_path)
                        
                        # Try alternative import methods
                        print('Trying alternative: AddItemsToMediaPool...')
                        try:
                            alt_import = media_pool.ImportMedia([file_path])
                            if alt_import:
                                imported_clips.extend(alt_import)
                                imported_data.append(data)
                                print('SUCCESS: ImportMedia worked for ' + file_path)
                            else:
                                print('FAILED: ImportMedia also failed for ' + file_path)
                        except Exception as e2:
                            print('EXCEPTION with ImportMedia: ' + str(e2))
                            
                except Exception as e:
                    print('EXCEPTION during individual import of ' + file_path + ': ' + str(e))
            
            valid_file_data = imported_data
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
                if use_handles and handles_mode != 0 and (data['start_seconds'] > 0 or data['length_seconds'] < data['file_length_seconds']):
                    # For User Definable handles, we need to place the clip earlier by the handle amount
                    # so that the region content starts at the intended playhead position
                    handle_offset_frames = data['start_seconds'] * (fps if fps > 0 else 30.0)
                    actual_placement_frame = placement_frame - handle_offset_frames
                    print('User Definable handles: Placing clip ' + str(handle_offset_frames) + ' frames earlier to account for handle padding')
                
                # Create clipInfo dictionary for AppendToTimeline with handle support
                clip_info = {
                    'mediaPoolItem': clip,
                    'mediaType': 2,  # Audio only (1=video, 2=audio, 3=both)
                    'trackIndex': target_track,
                    'recordFrame': actual_placement_frame  # Place at calculated position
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
                print('Attempting to place clip using AppendToTimeline...')
                print('ClipInfo: track=' + str(target_track) + ' (0-based), frame=' + str(actual_placement_frame))
                
                # Use AppendToTimeline with clipInfo - supports handles via startFrame/endFrame
                result = media_pool.AppendToTimeline([clip_info])
                print('AppendToTimeline result: ' + str(result) + ', type: ' + str(type(result)))
                
                if result and len(result) > 0:
                    print('SUCCESS: Placed clip ' + str(file_index + 1) + ' at frame ' + str(placement_frame))
                    successfully_placed += 1
                    
                    # OPTION 1: Set custom timeline clip name (TimelineItem.SetName)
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
                                offset_frames = (data['start_seconds'] + data['length_seconds']) * fps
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
                        
            except Exception as e:
                print('Error placing clip ' + str(file_index + 1) + ': ' + str(e))
                continue
        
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

if __name__ == '__main__':
    success = main()
    sys.exit(0 if success else 1)
";
            
            return script;
        }
    }
}
