/*
 * Builds Python scripts for DaVinci Resolve's scripting module as C# strings: one reports the
 * running Resolve version, one imports files into the media pool and names the clips, and one
 * imports files and places them on audio tracks of the current timeline at the playhead. Each
 * script starts with a shebang, the sys and os imports and the text from
 * GetEnhancedResolvePathDetection. It then imports DaVinciResolveScript and connects with
 * scriptapp('Resolve'). File paths and names are embedded as JSON string literals, which Python
 * reads as ordinary string literals. Settings from elvezoOptions are baked in as True/False when
 * the text is built, so a later change to those options needs a rebuilt script. Only the version
 * check runs its script here, through a temporary .py file and the interpreter from
 * GetPythonExecutable; the other two return script text whose outcome shows in printed
 * ERROR/WARNING/SUCCESS lines and exit code 0 or 1.
 */
using elvezo.Helper;
using elvezo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel
    {
    
        // Get DaVinci Resolve version information
        private string DetectDaVinciResolveVersion()
        {
            try
            {
                // The script prints exactly one line in one of four shapes:
                // VERSION:<GetVersion()>|PRODUCT:<GetProductName()>, CONNECTION_FAILED when
                // scriptapp returns a falsy object, MODULE_NOT_FOUND when the import fails, or
                // ERROR:<message>. The path-detection text sits between import os and the try
                // block, so it runs before DaVinciResolveScript is imported.
                string versionScript = "#!/usr/bin/env python3\nimport sys\nimport os" + GetEnhancedResolvePathDetection() + @"

try:
    import DaVinciResolveScript as dvr_script
    resolve = dvr_script.scriptapp('Resolve')
    if resolve:
        version_info = resolve.GetVersion()
        product_name = resolve.GetProductName()
        print(f'VERSION:{version_info}|PRODUCT:{product_name}')
    else:
        print('CONNECTION_FAILED')
except ImportError:
    print('MODULE_NOT_FOUND')
except Exception as e:
    print(f'ERROR:{e}')
";

                // The name takes the first 8 of the 32 hex digits of a fresh Guid in format N and
                // is placed in the user's temp folder, so two checks running at once do not write
                // to the same file.
                string tempScript = Path.Combine(
                    Path.GetTempPath(),
                    $"elvezo_version_{Guid.NewGuid().ToString("N").Substring(0, 8)}.py"
                );
                
                // The file is written before Python is located, which is why cleanup sits in the
                // finally below: the early 'Python 3 not found' return also passes through it and
                // removes the file.
                File.WriteAllText(tempScript, versionScript);
                
                try
                {
                    string pythonExe = GetPythonExecutable();
                    // A null or empty interpreter path returns a message distinct from
                    // DETECTION_FAILED, and the process is never started.
                    if (string.IsNullOrEmpty(pythonExe))
                    {
                        return "Unknown (Python 3 not found)";
                    }
                    
                    // The script path is quoted so a temp folder containing spaces stays one
                    // argument; UseShellExecute must be false for output redirection to work, and
                    // no console window is shown.
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = pythonExe,
                        Arguments = $"\"{tempScript}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    
                    using (var process = new Process { StartInfo = startInfo })
                    {
                        process.Start();
                        // Standard output is read to its end before WaitForExit, so the child
                        // cannot stall on a full stdout pipe while this thread waits; Trim removes
                        // the newline that print adds.
                        string result = process.StandardOutput.ReadToEnd().Trim();
                        process.WaitForExit();
                        
                        // The text is returned unparsed, so callers get the raw prefix strings; if
                        // the script printed nothing, the result is an empty string.
                        return result;
                    }
                }
                finally
                {
                    if (File.Exists(tempScript))
                        File.Delete(tempScript);
                }
            }
            catch
            {
                // Reached when writing the temp file, starting Python, reading output or deleting
                // the file throws; a throwing delete in the finally replaces the result about to
                // be returned with this string.
                return "DETECTION_FAILED";
            }
        }

        /// <summary>
        /// Builds, but does not run, a Python script that imports filePaths into the current
        /// project's media pool and renames each imported clip, with descriptions matched to files
        /// by position. The script checks the Resolve object, project manager, current project,
        /// media pool and media storage in that order and returns False with an ERROR line at the
        /// first one missing. A missing DaVinciResolveScript module exits with code 1 before main
        /// runs.
        /// </summary>
        private string CreateResolveImportScript(List<string> filePaths, List<string> descriptions)
        {
            // This opening chunk ends inside an open Python list literal; the loop below appends
            // one element per line, and the closing ] comes from the next literal.
            string script = "#!/usr/bin/env python3\nimport sys\nimport os" + GetEnhancedResolvePathDetection() + @"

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

    try:
        # Initialize DaVinci Resolve
        resolve = connect_to_resolve()
        if not resolve:
            print('ERROR: Failed to get Resolve object')
            return False

        original_page = resolve.GetCurrentPage()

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

        # Import files to media pool
        file_paths = [";

            // Each path becomes a JSON string literal: C:\Audio\take 1.wav becomes
            // "C:\\Audio\\take 1.wav", which Python reads back as the same string, so backslashes
            // and quotes in a path cannot break the script.
            foreach (string filePath in filePaths)
            {
                script += $@"
            {JsonConvert.SerializeObject(filePath)},";
            }

            // Removes the comma after the last element. With an empty list nothing was appended
            // and the list stays empty, which makes the script print 'No valid files to import'
            // and exit with 1.
            script = script.TrimEnd(',');

            // Closes file_paths and opens descriptions on the following line, using the same
            // one-element-per-line layout.
            script += @"
        ]
        descriptions = [";
            foreach (string customName in descriptions)
            {
                // Descriptions get the same JSON escaping, so a name containing quotes or a
                // backslash stays a single Python string.
                string customNameEscaped = JsonConvert.SerializeObject(customName);
                script += $@"
            {customNameEscaped},";
            }
            // In the generated script, returned clips are zipped with valid_files, so naming
            // follows the order AddItemListToMediaPool returns and stops at the shorter list. With
            // the description option off, /media/take_01.wav is named take_01. A clip that is
            // None, or whose SetClipProperty raises, is only logged, and main still returns True
            // once the import returned a non-empty list.
            script = script.TrimEnd(',');

            // In this $@ string, {{ and }} emit single braces for Python f-strings, while single
            // braces are C# holes. The name option is read when the script is built and baked in
            // as a Python True/False literal. Descriptions stay paired with their files when
            // missing files are dropped. A position past the end of the list yields 'No
            // Description'.
            script += $@"
        ]
        use_description_for_region_name = {(elvezoOptions.Instance.TargetAppsOption.IsUseDescriptionForRegionName ? "True" : "False")}
        # Filter existing files
        valid_files = []
        valid_descriptions = []
        for path_index, file_path in enumerate(file_paths):
            if os.path.exists(file_path):
                valid_files.append(file_path)
                valid_descriptions.append(descriptions[path_index] if path_index < len(descriptions) else 'No Description')
            else:
                print(f'WARNING: File not found: {{file_path}}')
        
        if not valid_files:
            print('ERROR: No valid files to import')
            return False
        
        # Import to media pool
        imported_clips = media_storage.AddItemListToMediaPool(valid_files)
        
        if imported_clips:
            print(f'SUCCESS: Imported {{len(imported_clips)}} files to media pool')
            for file_index, (clip, data) in enumerate(zip(imported_clips, valid_files)):
                print('Processing file ' + str(file_index + 1) + '/' + str(len(imported_clips)) + ': ' + data)
            
                # Debug: Check if clip is valid
                if clip is None:
                    print('ERROR: Clip ' + str(file_index + 1) + ' is None')
                    continue
            
                print('Clip ' + str(file_index + 1) + ' type: ' + str(type(clip)))
            
                # OPTION 2: Set custom media pool clip properties (MediaPoolItem.SetClipProperty)
                try:
                    if use_description_for_region_name:
                        custom_clip_name = valid_descriptions[file_index] if file_index < len(valid_descriptions) else 'No Description'
                    else:
                        # Use filename without extension
                        custom_clip_name = os.path.splitext(os.path.basename(data))[0]
                    clip.SetClipProperty('Clip Name', custom_clip_name)
                    print('CUSTOM PROPERTY: Set media pool clip name to: ' + custom_clip_name)
                except Exception as e:
                    print('Warning: Could not set media pool clip property: ' + str(e))
            
            return True
        else:
            print('ERROR: Failed to import files to media pool')
            return False

    except Exception as e:
        print(f'ERROR: Exception in import script: {{str(e)}}')
        return False

    finally:
        # Don't restore page - prevents flicker
        pass

if __name__ == '__main__':
    success = main()
    sys.exit(0 if success else 1)
";

            // Only the file count is logged, not the script text.
            Utils.DeepLogWrite($@"CreateResolveImportScript: Script created for {filePaths.Count} files");
            return script;
        }

        /// <summary>
        /// Builds a Python script that imports filePaths into the media pool and places each clip
        /// on an audio track of the current timeline, starting at the playhead. Besides the checks
        /// the import script makes, it also requires a current timeline. It exits with 0 when at
        /// least one clip was placed and 1 otherwise.
        /// </summary>
        private string CreateResolveSpotScript(List<string> filePaths)
        {
            // The in-line option is inverted here: when IsSpotMultipleFilesInLine is true,
            // use_track_offset is baked in as False and clips go head to tail on one track; when
            // it is false, each clip gets its own track.
            bool useFalseTrackOffset = !elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine;
            // The playhead timecode HH:MM:SS:FF becomes a frame number using timelineFrameRate, or
            // 24 if that setting is absent: 01:00:00:12 at 24 fps gives 3600*24+12 = 86412. A
            // timecode that does not split into four parts on ':', such as one with ';' before the
            // frames, falls back to frame 0. current_track_index is fixed at 0, and original_page
            // is kept both for the 'fairlight' comparison and for restoring the page.
            string script = "#!/usr/bin/env python3\nimport sys\nimport os" + GetEnhancedResolvePathDetection() + @"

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
        
        # Check if we can use Fairlight API (single file on Fairlight page with head-to-tail mode)
        is_fairlight_page = (original_page == 'fairlight')

        # Multiple file placement configuration
        use_track_offset = " + (useFalseTrackOffset ? "True" : "False") + @"
        print('Multiple file mode: ' + ('Track Offset (different tracks)' if use_track_offset else 'Head-to-Tail (inline)'))

        # Import files to media pool first
        file_paths = [";

            // Paths are embedded as in the import script, and valid_files[file_index] later pairs
            // each returned clip with the file at the same position; no descriptions are passed
            // because spotted clips are not renamed.
            foreach (string filePath in filePaths)
            {
                script += $@"
            {JsonConvert.SerializeObject(filePath)},";
            }

            // In the loop, a frame that has moved off the playhead is turned back into timecode
            // with floor divisions: 86460 at 24 fps gives 1 h, 0 min, 60//24 = 2 s and 60%24 = 12
            // frames, so 01:00:02:12; while the frame is unchanged the original timecode string is
            // reused. The cursor is set to that timecode before every placement, and clip_info
            // carries the same frame as recordFrame. In separate-track mode, file 2 on a timeline
            // with 2 audio tracks needs trackIndex 2, so one track is added. A placement counts
            // when the result is truthy and non-empty; the Fairlight call's True is wrapped as
            // [True] to pass that test.
            script = script.TrimEnd(',');

            // In-line mode advances each clip by its length in frames, or by one second of frames
            // (fps) if no length is reported. Two 48-frame clips from frame 86412 land at 86412
            // and 86460.
            // Separate-track mode keeps the same frame and sends file n (0-based) to trackIndex n.
            // It adds audio tracks until n is below the track count. On the Fairlight page, a
            // single file or in-line mode goes through InsertAudioToCurrentTrackAtPlayhead with a
            // one-hour length at 48000 samples per second. If that returns false, it falls back to
            // AppendToTimeline. When the Fairlight path is not chosen, finally reopens the
            // starting page if the current page differs.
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

        # Use Fairlight API when on Fairlight page AND (single file OR inline mode)
        # Only switch away for track offset mode with multiple files
        is_single_file = (len(valid_files) == 1)
        is_inline_mode = not use_track_offset
        use_fairlight_api = is_fairlight_page and (is_single_file or is_inline_mode)

        # Import to media pool first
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

                print('Attempting to place clip...')
                print('ClipInfo: track=' + str(target_track) + ' (0-based), frame=' + str(placement_frame))

                # Use Fairlight API when on Fairlight page AND (single file OR inline mode)
                # use_fairlight_api was already set above before the loop
                result = None

                if use_fairlight_api:
                    # Use project.InsertAudioToCurrentTrackAtPlayhead(mediaPath, startOffsetInSamples, durationInSamples)
                    # This inserts directly at playhead on selected track without switching pages
                    file_path = valid_files[file_index]
                    sample_rate = 48000  # Standard audio sample rate
                    start_offset_samples = 0  # Start from beginning of file
                    # Get file duration - use a large value to insert full file
                    duration_samples = int(sample_rate * 3600)  # 1 hour max

                    print('Using Fairlight InsertAudioToCurrentTrackAtPlayhead API')
                    print('File: ' + file_path)
                    print('StartOffset: ' + str(start_offset_samples) + ' samples, Duration: ' + str(duration_samples) + ' samples')

                    fairlight_result = project.InsertAudioToCurrentTrackAtPlayhead(file_path, start_offset_samples, duration_samples)
                    print('Fairlight API result: ' + str(fairlight_result))

                    if fairlight_result:
                        result = [True]  # Normalize to list for consistent handling
                    else:
                        print('Fairlight API returned False, falling back to AppendToTimeline')
                        result = media_pool.AppendToTimeline([clip_info])
                        print('AppendToTimeline fallback result: ' + str(result))
                else:
                    # Use AppendToTimeline for multiple files or Edit page
                    result = media_pool.AppendToTimeline([clip_info])
                    print('AppendToTimeline result: ' + str(result))

                if result and len(result) > 0:
                    print('SUCCESS: Placed clip ' + str(file_index + 1) + ' at frame ' + str(placement_frame))
                    successfully_placed += 1
                    
                    # Calculate next placement position from the clip length
                    try:
                        # Use the clip's frame count, or 1 second if it is not reported
                        clip_duration_frames = int(float(clip.GetClipProperty('Frames') or fps))
                        print('Using clip duration: ' + str(clip_duration_frames) + ' frames')
                        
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
            // Like the import builder, this only returns the text; running it and reading its
            // printed lines and exit code happen elsewhere.
            return script;
        }
    }
}
