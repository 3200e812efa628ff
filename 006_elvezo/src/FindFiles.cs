/*
 * Collects the files that match one or more semicolon-separated wildcard patterns under a folder,
 * optionally walking subfolders depth-first. Search checks that the folder exists, clears earlier
 * results and starts DirSearch. DirSearch records each visited folder in Folders, reports it to
 * the SearchProgress callback, adds the matching files to Files and then descends into the sorted
 * subfolders. Cache-named folders, hidden folders and a fixed set of system folders are never
 * descended into. The callback can set its cancel flag to stop the whole walk, and then Search
 * returns false.
 */
using System;
using System.Collections;
using System.Collections.Specialized; 
using System.IO; 
using ElveZo;

public class FindFiles : IDisposable
{
    // Delegate
    public delegate void SearchDirHandler( ref string sCurrentFolder, ref bool bCancel );

    // Event object
    public SearchDirHandler SearchProgress;

    // list to store all files finded
    private StringCollection _bradavanFiles;
    /// <summary>
    /// Every folder visited, in visiting order, including ones whose listing failed or where the
    /// walk was cancelled.
    /// </summary>
    private StringCollection _bradavanDirs;
    /// <summary>
    /// Full paths compared case-insensitively with each subfolder; only subfolders are checked, so
    /// a start folder in this list is still searched.
    /// </summary>
    private StringCollection _bradavanExcludeDirs;

    /// <summary>
    /// Set by the callback through its ref parameter and reset only by Clear, which Search calls.
    /// </summary>
    private bool bCancel;
    private bool bSearchSubdir;

    public StringCollection Files { get { return _bradavanFiles; } }
    public StringCollection Folders { get { return _bradavanDirs; } }

    private bool DirSearch(ref string sDir, ref string sPattern) 
    {
        // The folder is recorded before the callback runs, so a cancelled folder still appears in
        // Folders.
        _bradavanDirs.Add( sDir ); 

        if( SearchProgress != null )
        {
            SearchProgress(ref sDir, ref bCancel);
            if( bCancel ) return false;
        }

        string[] arrFiles, arrDirs, arrPatterns;
        int nFileLengths, nSubDirs;
        ArrayList fileList = new ArrayList();

        char[] separators = { ';' };
        arrPatterns = sPattern.Split( separators );

        try
        {
            arrDirs = Directory.GetDirectories( sDir, "*" );

            // Files are sorted within each pattern, not across patterns, and a file that matches
            // two patterns is added twice.
            foreach( string pattern in arrPatterns )
            {
                arrFiles = Directory.GetFiles( sDir, pattern );
                if( arrFiles.Length > 0)
                {
                    Array.Sort( arrFiles );
                    foreach( string file in arrFiles )
                        fileList.Add( file );
                }
            }
        }
        catch( Exception ex )
        {
            // A listing failure, such as denied access, skips this folder and its subfolders but
            // returns true so sibling folders are still searched; files gathered here before the
            // failure are dropped.
            Utils.LogWrite(LogEventType.Error, "Can't search in " + sDir + ": " + ex.Message);
            return true;
        }

        nFileLengths = fileList.Count;
        if( nFileLengths > 0 )
            for( int i = 0; i < nFileLengths; i++ )
                _bradavanFiles.Add( (string)fileList[ i ] );


        nSubDirs = arrDirs.GetLength( 0 );
        if( ( bSearchSubdir ) && ( nSubDirs > 0) )
        {
            Array.Sort( arrDirs );
            for( int j = 0; j < nSubDirs; j++ )
            {
                // Names are compared lower-cased, so these cache folders are skipped in any
                // casing.
                if( Path.GetFileName( arrDirs[ j ] ).ToLower().CompareTo( "_bhcache" ) != 0 &&
                    Path.GetFileName( arrDirs[ j ] ).ToLower().CompareTo( "_bh3cache" ) != 0 &&
                    Path.GetFileName( arrDirs[ j ] ).ToLower().CompareTo( "_localbhcache" ) != 0 )
                {
                    bool bExclude = false;
                    foreach(string sExclude in _bradavanExcludeDirs)
                    {
                        // A folder is skipped when it is an excluded path; its subfolders are then
                        // never reached.
                        if (string.Equals(arrDirs[j], sExclude, StringComparison.OrdinalIgnoreCase))
                        {
                            bExclude = true;
                            break;
                        }
                    }
                    if (!bExclude)
                    {
                        DirectoryInfo hiddenDir = new DirectoryInfo(arrDirs[j]);
                        if ((hiddenDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                            if (!DirSearch(ref arrDirs[j], ref sPattern))
                                return false;
                    }

                }
            }
        }

        return true;
    }
    public bool Search(string sFolder, string sPattern) 
    {
        // A missing start folder throws instead of returning false.
        if( !Directory.Exists( sFolder ) )
            throw new Exception("Folder " + sFolder + " doesn't exist or unavailable");

        Clear();

        return DirSearch( ref sFolder, ref sPattern);

    }
    // default constructor
    public FindFiles()
    {
        SearchProgress = null;
        _bradavanFiles = new StringCollection();
        _bradavanDirs = new StringCollection();
        // Default construction searches only the given folder, not its subfolders.
        bSearchSubdir = false;
        bCancel = false;
        _bradavanExcludeDirs = new StringCollection();
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
        // Removing (x86) adds the other Program Files folder when the process sees the x86 one;
        // when there is nothing to remove it repeats the same path.
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""));
    }
    // constructor which accepts search options and search pattern
    public FindFiles(Boolean bSubdir)
    {
        SearchProgress = null;
        _bradavanFiles = new StringCollection();
        _bradavanDirs = new StringCollection();
        bSearchSubdir = bSubdir;
        bCancel = false;
        _bradavanExcludeDirs = new StringCollection();
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        _bradavanExcludeDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""));
    }

    public void Clear()
    {
        _bradavanFiles.Clear();
        _bradavanDirs.Clear();
        bCancel = false;
    }


    /// <summary>
    /// Dispose only empties the result lists and resets the cancel flag.
    /// </summary>
    void IDisposable.Dispose()
    {
        Clear();
    }

}
