/*
 * Builds a Python script that asks a running DaVinci Resolve for its current project's name,
 * database and on-disk location, finds a Python interpreter, and runs the script in a child
 * process. CreateResolveProjectInfoScript only produces text. ExecuteResolvePythonScript writes
 * that text to a temporary .py file, gets the interpreter from GetPythonExecutable, runs it with
 * redirected output and reports the result as a bool. GetPythonExecutable keeps its answer in the
 * shared _cachedPythonPath field, so after the first call the interpreter is never looked up again
 * and later calls reuse it, including the bare python3 fallback. On Windows it first asks
 * GetInstalledPythonPath, which scans the machine and user PATH values for python.exe.
 */
using System;
using elvezo.Helper;
using ReactiveUI;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        // Helper method to create the DaVinci Resolve project info script
        private string CreateResolveProjectInfoScript()
        {
            // The verbatim interpolated string becomes the script text. Its only interpolation
            // hole puts the GetEnhancedResolvePathDetection text straight after import os, on that
            // same line. Every literal Python brace has to be doubled, as in the final handlers,
            // where {{str(e)}} reaches Python as {str(e)}. The script speaks a line protocol on
            // stdout, one KEY:value per print, such as PROJECT_NAME, PROJECT_LOCATION,
            // PROJECT_PATH and many DEBUG_ keys. It ends with SUCCESS:Project info retrieved. A
            // failure before the project is found prints an *_ERROR line and exits with code 1.
            string pythonScript = $@"
#!/usr/bin/env python3
import sys
import os{GetEnhancedResolvePathDetection()}
try:
    # Import DaVinci Resolve API
    import DaVinciResolveScript as dvr_script
    
    # Get the Resolve application
    resolve = dvr_script.scriptapp('Resolve')
    if not resolve:
        print('CONNECTION_ERROR:Cannot connect to DaVinci Resolve')
        sys.exit(1)
    
    # Get project manager
    project_manager = resolve.GetProjectManager()
    if not project_manager:
        print('API_ERROR:Cannot access project manager')
        sys.exit(1)
    
    # Get current project
    project = project_manager.GetCurrentProject()
    if not project:
        print('PROJECT_ERROR:No current project open')
        sys.exit(1)
    
    # Get project information
    print('PROJECT_INFO:Success')
    
    # Get project name
    project_name = project.GetName()
    if project_name:
        print(f'PROJECT_NAME:' + project_name)
    else:
        print('PROJECT_NAME:Untitled Project')
    
    # Try to get project location/path information
    try:
        # Get current database info
        database_info = project_manager.GetCurrentDatabase()
        
        if database_info and 'DbName' in database_info:
            print(f'PROJECT_DATABASE:' + database_info['DbName'])
        
        # Try to get project settings that might contain path info
        try:
            project_settings = project.GetSetting()
            print(f'DEBUG_PROJECT_SETTINGS_TYPE:' + str(type(project_settings)))
        except:
            pass
        
        # Add extensive debugging to understand what database_info contains
        print(f'DEBUG_DATABASE_INFO:' + str(database_info))
        
        # Try to get media storage information which might contain project paths
        try:
            media_storage = resolve.GetMediaStorage()
            if media_storage:
                print(f'DEBUG_MEDIA_STORAGE:Available')
        except:
            print(f'DEBUG_MEDIA_STORAGE:Not available')
        
        # Try alternative methods to get project directory information
        try:
            # Some API versions might have different methods to get project directory
            working_dir = project.GetSetting('workingDirectory')
            if working_dir:
                print(f'DEBUG_WORKING_DIR:' + str(working_dir))
        except:
            pass
        
        try:
            # Try to get capture directory which might indicate project location
            capture_dir = project.GetSetting('captureDirectory') 
            if capture_dir:
                print(f'DEBUG_CAPTURE_DIR:' + str(capture_dir))
        except:
            pass
        
        try:
            # Try to get video/media directory which might be relative to project
            video_dir = project.GetSetting('videoDirectory')
            if video_dir:
                print(f'DEBUG_VIDEO_DIR:' + str(video_dir))
        except:
            pass
        
        # Check if database_info has path information
        if database_info:
            for key, value in database_info.items():
                print(f'DEBUG_DB_FIELD:' + str(key) + ' = ' + str(value))
        
        # Try to get the actual project directory/file location from DaVinci Resolve
        actual_project_path = None
        try:
            # Try to get project settings that might contain the actual save location
            if hasattr(project, 'GetProjectPath'):
                actual_project_path = project.GetProjectPath()
                print(f'DEBUG_PROJECT_PATH_METHOD:' + str(actual_project_path))
        except:
            pass
            
        try:
            # Try alternative method to get project file location
            if hasattr(project, 'GetCurrentTimeline'):
                timeline = project.GetCurrentTimeline()
                if timeline and hasattr(timeline, 'GetSetting'):
                    timeline_settings = timeline.GetSetting()
                    print(f'DEBUG_TIMELINE_SETTINGS:' + str(type(timeline_settings)))
        except:
            pass
        
        try:
            # Try to get project working directory or save path
            working_dir = project.GetSetting('workingDirectory')
            if working_dir:
                print(f'DEBUG_WORKING_DIR_SETTING:' + str(working_dir))
                actual_project_path = working_dir
        except:
            pass
            
        try:
            # CRITICAL: Try to get projectMediaLocation - this is where DaVinci stores the actual project files
            project_media_location = project.GetSetting('projectMediaLocation')
            if project_media_location:
                print(f'DEBUG_PROJECT_MEDIA_LOCATION:' + str(project_media_location))
                actual_project_path = project_media_location
        except:
            pass
            
        try:
            # Try to get project directory setting
            project_dir = project.GetSetting('projectDirectory')
            if project_dir:
                print(f'DEBUG_PROJECT_DIR_SETTING:' + str(project_dir))
                actual_project_path = project_dir
        except:
            pass
            
        try:
            # Try to get project save path
            save_path = project.GetSetting('projectSavePath')
            if save_path:
                print(f'DEBUG_PROJECT_SAVE_PATH:' + str(save_path))
                actual_project_path = save_path
        except:
            pass
            
        try:
            # Get project manager to check for save location
            if hasattr(project_manager, 'GetProjectListInCurrentFolder'):
                projects_in_folder = project_manager.GetProjectListInCurrentFolder()
                print(f'DEBUG_PROJECTS_IN_FOLDER:' + str(projects_in_folder))
        except:
            pass
            
        try:
            # Try to get the database file location which might give us the project folder
            db_list = project_manager.GetDatabaseList()
            print(f'DEBUG_DATABASE_LIST:' + str(db_list))
            for db in db_list:
                if db.get('DbName') == database_info.get('DbName'):
                    print(f'DEBUG_CURRENT_DB_INFO:' + str(db))
                    if 'Path' in db:
                        actual_project_path = db['Path']
                        print(f'DEBUG_DB_ACTUAL_PATH:' + str(actual_project_path))
                    break
        except Exception as e:
            print(f'DEBUG_DB_LIST_ERROR:' + str(e))
            
        # If we found an actual project path from the API, use it
        if actual_project_path and os.path.exists(actual_project_path):
            print(f'DEBUG_USING_ACTUAL_PATH:' + str(actual_project_path))
            if os.path.isfile(actual_project_path):
                actual_project_path = os.path.dirname(actual_project_path)
            print(f'PROJECT_LOCATION:' + actual_project_path)
            print(f'PROJECT_PATH:' + actual_project_path)
        else:
            # Fall back to the existing location detection logic
            print(f'DEBUG_NO_ACTUAL_PATH_FOUND:Falling back to location search')
            
            # For disk databases, try to find the actual project location
            if database_info and 'DbType' in database_info:
                if database_info['DbType'] == 'Disk':
                    db_name = database_info.get('DbName', 'Local Database')
                
                    # Check if there's a database path directly available
                    db_path = database_info.get('DbPath', None)
                    if not db_path:
                        db_path = database_info.get('Path', None)  # Try alternative key
                    if not db_path:
                        db_path = database_info.get('Location', None)  # Try another alternative
                    
                    if db_path:
                        print(f'DEBUG_FOUND_DB_PATH:' + str(db_path))
                        print(f'PROJECT_LOCATION:' + str(db_path))
                        print(f'PROJECT_PATH:' + str(db_path))
                    else:
                        print(f'DEBUG_NO_DB_PATH_FOUND:Searching for potential locations')
                        
                        # Try multiple potential locations for DaVinci Resolve projects
                        import os.path
                        home_dir = os.path.expanduser('~')
                        
                        potential_locations = []
                        if platform.system() == 'Darwin':  # macOS
                            potential_locations = [
                                # Real DaVinci Resolve database location on macOS
                                os.path.join(home_dir, 'Library', 'Application Support', 'Blackmagic Design', 'DaVinci Resolve', 'Resolve Project Library', 'Resolve Projects'),
                                # Legacy/User created locations
                                os.path.join(home_dir, 'Movies', 'DaVinci Resolve', db_name),
                                os.path.join(home_dir, 'Documents', 'DaVinci Resolve', db_name),
                                os.path.join(home_dir, 'DaVinci Resolve', db_name),
                                '/Users/Shared/DaVinci Resolve/' + db_name,
                                # Try with different database folder names
                                os.path.join(home_dir, 'Movies', 'DaVinci Resolve'),
                                os.path.join(home_dir, 'Documents', 'DaVinci Resolve'),
                                os.path.join(home_dir, 'DaVinci Resolve')
                            ]
                        elif platform.system() == 'Windows':
                            potential_locations = [
                                os.path.join(home_dir, 'Documents', 'DaVinci Resolve', db_name),
                                os.path.join(home_dir, 'DaVinci Resolve', db_name),
                                'C:/ProgramData/Blackmagic Design/DaVinci Resolve/' + db_name
                            ]
                        else:  # Linux
                            potential_locations = [
                                os.path.join(home_dir, 'DaVinci Resolve', db_name),
                                os.path.join(home_dir, '.local/share/DaVinci Resolve', db_name)
                            ]
                        
                        print(f'DEBUG_CHECKING_LOCATIONS:' + str(potential_locations))
                        
                        project_location = None
                        for location in potential_locations:
                            exists = os.path.exists(location)
                            print(f'DEBUG_CHECKING:' + location + ' - EXISTS:' + str(exists))
                            if exists:
                                project_location = location
                                break
                        
                        # If we found a valid location, use it
                        if project_location:
                            print(f'DEBUG_FOUND_LOCATION:' + project_location)
                            print(f'PROJECT_LOCATION:' + project_location)
                            # Try to construct a project file path
                            potential_project_file = os.path.join(project_location, project_name + '.drp')
                            if os.path.exists(potential_project_file):
                                print(f'PROJECT_PATH:' + potential_project_file)
                            else:
                                # Just use the directory as the project path for transfer purposes
                                print(f'PROJECT_PATH:' + project_location)
                        else:
                            # If no specific location found, use a default based on the database name and OS
                            print(f'DEBUG_NO_LOCATION_FOUND:Using default fallback')
                            if platform.system() == 'Darwin':  # macOS
                                default_location = os.path.join(home_dir, 'Library', 'Application Support', 'Blackmagic Design', 'DaVinci Resolve', 'Resolve Project Library', 'Resolve Projects')
                            elif platform.system() == 'Windows':
                                default_location = os.path.join(home_dir, 'Documents', 'DaVinci Resolve', db_name)
                            else:  # Linux
                                default_location = os.path.join(home_dir, 'DaVinci Resolve', db_name)
                            
                            print(f'DEBUG_USING_DEFAULT:' + default_location)
                            print(f'PROJECT_LOCATION:' + default_location)
                            print(f'PROJECT_PATH:' + default_location)
                else:
                    # Cloud database or other type - just output project name
                    print(f'DEBUG_NON_DISK_DATABASE:' + str(database_info.get('DbType', 'Unknown')))
                    # For non-disk databases, we might not have a meaningful project location
                    # But we should still provide a reasonable default for Follow Session Folder
                    home_dir = os.path.expanduser('~')
                    if platform.system() == 'Darwin':  # macOS
                        default_location = os.path.join(home_dir, 'Library', 'Application Support', 'Blackmagic Design', 'DaVinci Resolve', 'Resolve Project Library', 'Resolve Projects')
                    elif platform.system() == 'Windows':
                        default_location = os.path.join(home_dir, 'Documents', 'DaVinci Resolve', project_name)
                    else:  # Linux
                        default_location = os.path.join(home_dir, 'DaVinci Resolve', project_name)
                    
                    print(f'PROJECT_LOCATION:' + default_location)
                    print(f'PROJECT_PATH:' + default_location)
            else:
                # Fallback if no database info
                home_dir = os.path.expanduser('~')
                if platform.system() == 'Darwin':  # macOS
                    fallback_location = os.path.join(home_dir, 'Library', 'Application Support', 'Blackmagic Design', 'DaVinci Resolve', 'Resolve Project Library', 'Resolve Projects')
                elif platform.system() == 'Windows':
                    fallback_location = os.path.join(home_dir, 'Documents', 'DaVinci Resolve', project_name)
                else:  # Linux
                    fallback_location = os.path.join(home_dir, 'DaVinci Resolve', project_name)
                
                print(f'PROJECT_LOCATION:' + fallback_location)
                print(f'PROJECT_PATH:' + fallback_location)
        
    except Exception as e:
        print(f'PROJECT_LOCATION_ERROR:' + str(e))
        # Even on error, provide a fallback location
        home_dir = os.path.expanduser('~')
        if platform.system() == 'Darwin':  # macOS
            fallback_location = os.path.join(home_dir, 'Library', 'Application Support', 'Blackmagic Design', 'DaVinci Resolve', 'Resolve Project Library', 'Resolve Projects')
        elif platform.system() == 'Windows':
            fallback_location = os.path.join(home_dir, 'Documents', 'DaVinci Resolve', project_name)
        else:  # Linux
            fallback_location = os.path.join(home_dir, 'DaVinci Resolve', project_name)
        
        print(f'PROJECT_LOCATION:' + fallback_location)
        print(f'PROJECT_PATH:' + fallback_location)
    
    print('SUCCESS:Project info retrieved')

except ImportError as e:
    print(f'MODULE_ERROR:{{str(e)}}')
    sys.exit(1)
except Exception as e:
    print(f'API_ERROR:{{str(e)}}')
    sys.exit(1)
";

            // In the returned script the settings probes run in a fixed order, and each hit
            // overwrites actual_project_path, so the last one found wins: workingDirectory, then
            // projectMediaLocation, projectDirectory, projectSavePath, and finally a Path key on
            // the GetDatabaseList entry whose DbName matches. The winner is used only if it exists
            // on disk, and a file is reduced to its folder. Otherwise the script tries DbPath,
            // Path or Location in the database info, then the first existing guessed folder, then
            // a per-OS default; each branch of that choice prints both PROJECT_LOCATION and
            // PROJECT_PATH.
            return pythonScript;
        }
        
        // Search the PATH entries for an installed python.exe
        private string GetInstalledPythonPath()
        {
            // Machine PATH comes first, so a python.exe listed there wins over one in the user
            // PATH. A missing variable reads as null and concatenates as empty text; for example,
            // only a user PATH of C:\Py gives ";C:\Py", and its empty first entry is skipped
            // below.
            string pathValue = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) + ";" +
                              Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
            
            // Entries are tried in order and the first folder that holds python.exe is returned.
            // The separator is the Windows ';', which matches the Windows-only branch that calls
            // this method.
            foreach (var pathEntry in pathValue.Split(';'))
            {
                // Skips the empty pieces left by doubled, leading or trailing semicolons, so they
                // are never combined into a bare "python.exe" that would be relative to the
                // current directory.
                if (!string.IsNullOrWhiteSpace(pathEntry))
                {
                    // Trim removes stray spaces around an entry such as "C:\Py ; C:\Other", which
                    // would otherwise give a folder name that does not match on disk.
                    var potentialPath = System.IO.Path.Combine(pathEntry.Trim(), "python.exe");
                    // File.Exists returns false rather than throwing for unreadable or malformed
                    // paths, so a bad PATH entry just moves the scan on.
                    if (System.IO.File.Exists(potentialPath))
                    {
                        return potentialPath;
                    }
                }
            }
            
            // An empty string, not null, means no match. GetPythonExecutable tests it with
            // IsNullOrEmpty and moves on to the bundled copies.
            return "";
        }
        
        // Get the correct Python executable path for the current platform
        private string GetPythonExecutable()
        {
            // Return cached value if available
            if (!string.IsNullOrEmpty(_cachedPythonPath))
            {
                // A non-empty cached value is returned without checking that it still exists. The
                // first resolution, even the bare python3 fallback, stays in use for the life of
                // this instance.
                return _cachedPythonPath;
            }
            
            // Every branch below, including the catch, stores a non-empty value before returning,
            // which is what makes the cache check above stop further lookups.
            try
            {
                // Windows order: python.exe found on PATH, then Python3 beside the application,
                // then Python3 one folder up, then the bare name python3.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // This can briefly store an empty string in the cache. That does no harm,
                    // because each later Windows branch overwrites it before returning.
                    _cachedPythonPath = GetInstalledPythonPath();
                    if (!string.IsNullOrEmpty(_cachedPythonPath))
                    {
                        return _cachedPythonPath;
                    }
                    
                    // Next try: Application's Python3 folder.
                    var appPythonPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Python3", "python.exe");
                    // A copy shipped in the application's own Python3 folder is used only when no
                    // PATH entry provided one.
                    if (System.IO.File.Exists(appPythonPath))
                    {
                        _cachedPythonPath = appPythonPath;
                        Utils.DeepLogWrite($"GetPythonExecutable: Found bundled Python at {appPythonPath}");
                        return _cachedPythonPath;
                    }
                    
                    // Then try: Up one level from application location.
                    var upperPythonPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)) ?? "", "Python3", "python.exe");
                    // BaseDirectory normally ends with a separator, so it is trimmed first:
                    // C:\App\bin\ becomes C:\App\bin, whose parent is C:\App, giving
                    // C:\App\Python3\python.exe. Without the trim, the parent of C:\App\bin\ would
                    // be C:\App\bin itself, the folder already tried. At a drive root
                    // GetDirectoryName yields null, and the ?? "" makes the candidate the relative
                    // path Python3\python.exe.
                    if (System.IO.File.Exists(upperPythonPath))
                    {
                        _cachedPythonPath = upperPythonPath;
                        Utils.DeepLogWrite($"GetPythonExecutable: Found bundled Python at {upperPythonPath}");
                        return _cachedPythonPath;
                    }
                    
                    // Final fallback: Use system Python.
                    _cachedPythonPath = "python3";
                    // The bare name is left for the operating system to find when the process
                    // starts. If nothing answers to it, starting the process throws, and
                    // ExecuteResolvePythonScript's outer catch reports the failure.
                    Utils.DeepLogWrite("GetPythonExecutable: Using system python3 on Windows");
                    return _cachedPythonPath;
                }
                
                // macOS and Linux search neither PATH nor bundled folders. They use the bare
                // python3 name.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // On macOS, use system Python 3.
                    _cachedPythonPath = "python3";
                    Utils.DeepLogWrite("GetPythonExecutable: Using system python3 on macOS");
                    return _cachedPythonPath;
                }
                
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // On Linux, use system Python 3.
                    _cachedPythonPath = "python3";
                    Utils.DeepLogWrite("GetPythonExecutable: Using system python3 on Linux");
                    return _cachedPythonPath;
                }
                
                // Fallback: Use system Python 3.
                _cachedPythonPath = "python3";
                // Reached only when the runtime reports none of Windows, macOS or Linux.
                Utils.DeepLogWrite("GetPythonExecutable: Unknown platform, using system python3");
                return _cachedPythonPath;
            }
            catch (Exception ex)
            {
                // An exception, for example from the PATH scan, still yields the python3 fallback
                // and caches it, so the scan is not retried on later calls.
                _cachedPythonPath = "python3";
                Utils.DeepLogWrite($"GetPythonExecutable: Exception: {ex.Message}");
                return _cachedPythonPath;
            }
        }
        
        // Helper method to execute Python scripts for DaVinci Resolve
        private bool ExecuteResolvePythonScript(string pythonScript)
        {
            // Returns true when the interpreter exits with code 0, and false on a non-zero exit or
            // any exception. Details go to the logs rather than back to the caller.
            Utils.DeepLogWrite("ExecuteResolvePythonScript: Starting execution");
            
            // The outer catch covers failures to write the temp file and to start the interpreter,
            // for example when the python3 fallback cannot be found.
            try
            {
                // Create temporary Python file
                var tempPath = System.IO.Path.GetTempPath();
                // The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept,
                // for example "elvezo_resolve_3f9a0c1e.py". The random part keeps overlapping
                // runs from writing to the same file.
                var tempFile = System.IO.Path.Combine(tempPath, $"elvezo_resolve_{Guid.NewGuid().ToString("N").Substring(0, 8)}.py");
                
                // WriteAllText creates or overwrites the file. If it throws, the inner try is
                // never entered, so no cleanup runs for a file that may not exist.
                System.IO.File.WriteAllText(tempFile, pythonScript);
                Utils.DeepLogWrite($"ExecuteResolvePythonScript: Created script at {tempFile}");
                
                // The finally below deletes the script on every exit from this block, including
                // the early return when no interpreter name is available.
                try
                {
                    // Get the correct Python executable for the current platform
                    var pythonExecutable = GetPythonExecutable();
                    // An empty name cannot be started as a process, so it is reported as a missing
                    // Python 3 and the run ends with false.
                    if (string.IsNullOrEmpty(pythonExecutable))
                    {
                        Utils.LogWrite(LogEventType.Error, "DaVinci Resolve", "Python 3 not found. Please install Python 3 or contact support.");
                        return false;
                    }
                    
                    // Execute Python script using process
                    using var process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = pythonExecutable;
                    // Quoting keeps a temp path that contains spaces as one argument to the
                    // interpreter.
                    process.StartInfo.Arguments = $"\"{tempFile}\"";
                    // Shell execution must be off for standard output and error to be redirected.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // No console window is created for the child, so a run from the GUI shows
                    // nothing on screen.
                    process.StartInfo.CreateNoWindow = true;
                    
                    Utils.DeepLogWrite("ExecuteResolvePythonScript: Starting python3 process...");
                    process.Start();
                    
                    // Both streams are read to the end before WaitForExit, so this call blocks the
                    // calling thread until the script has finished writing and exits.
                    var output = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    
                    // The exit code is read only after WaitForExit, when it is available.
                    Utils.DeepLogWrite($"ExecuteResolvePythonScript: Process exit code: {process.ExitCode}");
                    
                    if (!string.IsNullOrEmpty(output))
                    {
                        Utils.DeepLogWrite($"ExecuteResolvePythonScript: STDOUT: {output}");
                    }
                    if (!string.IsNullOrEmpty(error))
                    {
                        Utils.DeepLogWrite($"ExecuteResolvePythonScript: STDERR: {error}");
                    }
                    
                    // Success depends only on the exit code. The script's own *_ERROR lines are
                    // printed to stdout, so here they reach only the deep log written above.
                    if (process.ExitCode == 0)
                    {
                        // Contains is case-sensitive, so the PROJECT_INFO:Success line does not
                        // count. Only the final SUCCESS:Project info retrieved line promotes the
                        // whole trimmed output to an Information entry. Either way, a zero exit
                        // returns true.
                        if (!string.IsNullOrEmpty(output) && output.Contains("SUCCESS"))
                        {
                            Utils.LogWrite(LogEventType.Information, "DaVinci Resolve", output.Trim());
                        }
                        return true;
                    }
                    else
                    {
                        // On a non-zero exit only stderr, where Python writes uncaught tracebacks,
                        // becomes a user-facing message. An empty stderr returns false with
                        // nothing logged at error level.
                        if (!string.IsNullOrEmpty(error))
                        {
                            // Provide user-friendly error messages
                            if (error.Contains("No module named 'DaVinciResolveScript'"))
                            {
                                // The known substrings are checked in order, and the first match
                                // picks the friendlier message; anything else falls through to the
                                // raw trimmed stderr.
                                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Setup", 
                                    "DaVinci Resolve Python API not found. Please enable scripting in DaVinci Resolve preferences.");
                            }
                            else if (error.Contains("Failed to get Resolve object"))
                            {
                                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Connection", 
                                    "Cannot connect to DaVinci Resolve. Make sure it's running and a project is open.");
                            }
                            else
                            {
                                // Trim drops the trailing newline of a traceback before it is
                                // logged.
                                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve", error.Trim());
                            }
                        }
                        return false;
                    }
                }
                finally
                {
                    // Clean up temporary file
                    try
                    {
                        // The existence check skips the delete when the file is already gone. Any
                        // other cleanup error is caught and only deep-logged, so it never changes
                        // the result already chosen.
                        if (System.IO.File.Exists(tempFile))
                        {
                            System.IO.File.Delete(tempFile);
                            Utils.DeepLogWrite("ExecuteResolvePythonScript: Cleaned up temp file");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Utils.DeepLogWrite($"ExecuteResolvePythonScript: Cleanup error: {cleanupEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An outer failure is logged twice: a short error-level message for the user and
                // the same detail in the deep log.
                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve", $"Script execution failed: {ex.Message}");
                Utils.DeepLogWrite($"ExecuteResolvePythonScript: Exception: {ex.Message}");
                return false;
            }
        }
    }
}
