/*
 * Builds waveform cache file paths and the list of currently selected sounds for the main window,
 * then draws or downloads waveforms for a chosen sound. CreateCachePath reads the current tab, the
 * selection and the item's cloud-pack type to pick a source folder and a cache root, then names
 * the `.wf` file. substPath rewrites source folders through the drive remapping options, using
 * GetDeviceSerialFromFolder for serial-based entries. The two UpdateSelectedSounds methods rebuild
 * SelectedSounds from the Results or Tag List selection, and DownloadCacheFile fetches a remote
 * cache file before handing either it or the source audio to the shared WaveformEngine.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using static System.Net.WebRequestMethods;
using Task = System.Threading.Tasks.Task;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// This function creates a cache path for the waveform cache files.
        /// </summary>
        /// <param name="ritem">The result form the results document or tag form the taglist document.</param>
        /// <param name="isSplit">The boolean term represents whether or not the wave form is a split file.</param>
        /// <returns>The string which is the cache path in the file system.</returns>
        public string CreateCachePath(SoundViewModel ritem, bool isSplit)
        {
            // Only one sound can be mapped to one cache path. With no selection or several
            // selected sounds in Results or the Tag List, the empty string is returned at once;
            // Preview always passes.
            if (!isSingleSelected())
            {
                return "";
            }
            // Any exception in the body, such as a null strFolder reaching a Replace call, is
            // caught below and also yields the empty string.
            string cachePath = "";
            try
            {
                // These flags are set while the source folder is worked out per tab, then choose
                // the cache root below. PSE and SES come only from the item's cloud-pack type,
                // while HTTP and cloud pack come from the folder text.
                bool isCloudPack = false;
                bool isHTTP = false;
                string strFolder = "";
                bool isExtracted = false;
                bool isPSE = false;  // True if it's within _PSE folder
                bool isSES = false;  // True if it's within _SES folder

                // isSingleSelected has already held, so the Results selection holds exactly one
                // sound and this loop runs once. The cloud-pack type is still read from ritem
                // rather than from the loop item.
                if (TabState == TabStateEnum.Results )
                {
                    for (var i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                    {
                        SoundViewModel result = ResultsViewModel.Instance.SelectedSounds[i];

                        String filename = result.directory;
                
                        // On macOS the item's path is used instead of its folder. After decryption
                        // it goes through the drive remapping and is cut back to its directory
                        // with Path.GetDirectoryName.
                        strFolder = result.folder;
                        //remapping before getting cache path and to be get it same place.
                        if(Utils.IsMacOS())
                            strFolder = result.path;
                        
                        {
                            // Cloud-pack folders are stored encrypted. BH-provided packs decrypt
                            // with the fixed key and client-provided packs with the current user
                            // ID.
                            if (ritem.is_cloudpack == CloudPackType.BHProvided)
                            {
                                 strFolder = Encryption.Decrypt(strFolder, "CLOUDPACK_KEY_PLACEHOLDER");
                            }
                            else if(ritem.is_cloudpack == CloudPackType.ClientProvided)
                            {                                    
                                strFolder = Encryption.Decrypt(strFolder, this.strUserID);      
                            }
                           
                            if(Utils.IsMacOS())
                            {
                                strFolder = substPath(strFolder);
                                strFolder = Path.GetDirectoryName(strFolder);
                            }
                        }
                        
                        // Detect PSE from tag metadata
                        if (ritem.is_cloudpack == CloudPackType.PSE)
                        {
                            isPSE = true;
                            // PSE and SES items with no folder left at this point fall back to
                            // sFolder, so the Replace calls further down get a string.
                            if (strFolder == null)
                            {
                                strFolder = ritem.sFolder;
                            }
                        }
                        
                        // Detect SES from tag metadata
                        if (ritem.is_cloudpack == CloudPackType.SES)
                        {
                            isSES = true;
                            if (strFolder == null)
                            {
                                strFolder = ritem.sFolder;
                            }
                        }
                        
                        // Any folder starting with "http" counts as remote. The stricter check
                        // below also needs the storage host marker and one of the two pack
                        // markers, all compared in lower case.
                        if (strFolder != null && strFolder.StartsWith("http"))
                        {
                            isHTTP = true;
                        }
                        
                        if (strFolder != null && strFolder.StartsWith("http") && strFolder.ToLower().Contains("wasabisys"))
                        {
                            if (strFolder.ToLower().Contains("cloudpacks") || strFolder.ToLower().Contains("bbc"))
                            {
                                isCloudPack = true;
                            }
                        }

                    }
                }
                else if (TabState == TabStateEnum.TagList)
                {
                    // In the Tag List the full path, file name included, is used as the folder
                    // text, so the cache subfolder mirrors the whole source path.
                    strFolder = ritem.sFullPath;
                    // Detect PSE from tag metadata
                    if (ritem.is_cloudpack == CloudPackType.PSE)
                    {
                        isPSE = true;
                    }
                    // Detect SES from tag metadata
                    if (ritem.is_cloudpack == CloudPackType.SES)
                    {
                        isSES = true;
                    }
                    if (strFolder.StartsWith("http"))
                    {
                        isHTTP = true;
                    }
                    if (strFolder.StartsWith("http") && strFolder.ToLower().Contains("wasabisys"))
                    {
                        if (strFolder.ToLower().Contains("cloudpacks") || strFolder.ToLower().Contains("bbc"))
                        {
                            isCloudPack = true;
                        }
                    }
                    
                }
                else if (TabState == TabStateEnum.Preview)
                {
                    // A cloud preview leaves strFolder empty and later falls through to the
                    // appDataCloud root, unless the item is a BH- or client-provided pack.
                    if (!IsPreviewCloud)
                    {
                        // On macOS the full path is remapped instead of the folder, with no
                        // directory cut here.
                        strFolder = ritem.folder;
                        if (Utils.IsMacOS())
                        {
                            strFolder = substPath(ritem.sFullPath);
                        }
                   
                        // Detect PSE from tag metadata
                        if (ritem.is_cloudpack == CloudPackType.PSE)
                        {
                            isPSE = true;
                        }
                        // Detect SES from tag metadata
                        else if (ritem.is_cloudpack == CloudPackType.SES)
                        {
                            isSES = true;
                        }
                        else
                        {                                
                            if (ritem.is_cloudpack == CloudPackType.BHProvided)
                            {
                                strFolder = Encryption.Decrypt(strFolder, "CLOUDPACK_KEY_PLACEHOLDER");
                            }
                            else if (ritem.is_cloudpack == CloudPackType.ClientProvided)
                            {
                                strFolder = Encryption.Decrypt(strFolder, this.strUserID);
                            }
                        }
                        
                        if (strFolder.StartsWith("http"))
                        {
                            isHTTP = true;
                        }
                        if (strFolder.StartsWith("http") && strFolder.ToLower().Contains("wasabisys"))
                        {
                            if (strFolder.ToLower().Contains("cloudpacks") || strFolder.ToLower().Contains("bbc"))
                            {
                                isCloudPack = true;
                            }
                        }
                    }
                    
                }
                
                if ( isCloudPack || isHTTP )
                {
                    strFolder = strFolder.Replace("http://", "HTTP\\");
                    strFolder = strFolder.Replace("https://", "HTTP\\");
                    strFolder = strFolder.Replace("http:/", "HTTP\\");
                    strFolder = strFolder.Replace("https:/", "HTTP\\");
                    strFolder = strFolder.Replace("/", "\\");
                    strFolder = strFolder.Replace("\\\\", "");
                }
                else
                {
                    // Local folders lose their drive root so that Path.Combine below keeps the
                    // cache root. Path.Combine returns its second argument alone when that
                    // argument is rooted. For example "C:\Sounds\Boom" becomes
                    // "C-Drive\Sounds\Boom".
                    strFolder = strFolder.Replace(":\\", "-Drive\\");
                    strFolder = strFolder.Replace("\\\\", "");
                }
                // Cache roots are tried in this order: cloud packs (detected by URL, or
                // BH/client-provided local packs that are not PSE or SES), then PSE, SES, other
                // HTTP folders, cloud preview, and finally the user's CacheLocation choice.
                if(isCloudPack || (!isHTTP && !isPSE && !isSES && (ritem.is_cloudpack == CloudPackType.BHProvided || ritem.is_cloudpack == CloudPackType.ClientProvided)))
                {
                    cachePath = GetCloudPackWFCachePath(ritem);
                }
                else if (isPSE)
                {
                    cachePath = GetPSEWFCachePath();
                }
                else if (isSES)
                {
                    cachePath = GetSESWFCachePath();
                }
                else if (isHTTP)
                {
                    // Remote files use the CPM pack path, a custom cache tree that keeps the
                    // rewritten URL, or the app's cloud folder by default.
                    if (_WaveformOption.CacheLocation == "CPM Path")
                    {
                        cachePath = elvezoOptions.Instance.CPMOption.CloudPackPath;
                    }
                    else if (_WaveformOption.CacheLocation == "Custom")
                    {
                        cachePath = Path.Combine(_WaveformOption.LocalCachePath, "_localWFCache", strFolder);
                    }
                    else
                    {
                        cachePath = appDataCloud;
                    }
                    Utils.DeepLogWrite("CreateCachePath: isHTTP block set cachePath to: " + cachePath);
                }

                else if (IsPreviewCloud)
                {
                    // Cloud previews that matched none of the branches above always cache in the
                    // app's cloud folder.
                    cachePath = appDataCloud;
                }
                else if (_WaveformOption.CacheLocation == "Custom")
                {
                    // A custom location puts a mirror of the rewritten source folder under
                    // "_localWFCache" inside the user's chosen path.
                    string strCachePath = Path.Combine(_WaveformOption.LocalCachePath, "_localWFCache");
                    if(Utils.IsMacOS())
                    {
                        // On macOS the parts are joined by plain concatenation, so no separator is
                        // inserted and a rooted strFolder cannot replace the cache root as it
                        // would with Path.Combine.
                        cachePath = strCachePath + strFolder;
                    }
                    else
                    {
                        cachePath = Path.Combine(strCachePath, strFolder);
                    }
                }
                else if (_WaveformOption.CacheLocation == "Subfolder")
                {                    
                    // The "Subfolder" option stores caches in a "_wfCache" folder beside the
                    // source, decrypted first for BH- or client-provided packs.
                    string strTempFolder = ritem.sFolder;

                    if(ritem.is_cloudpack == CloudPackType.BHProvided)
                    {
                        strTempFolder = Encryption.Decrypt(strFolder, "CLOUDPACK_KEY_PLACEHOLDER");
                    }
                    else if( ritem.is_cloudpack == CloudPackType.ClientProvided)
                    {
                        strTempFolder = Encryption.Decrypt(strFolder, this.strUserID);
                    }
                    cachePath = Path.Combine(strTempFolder, "_wfCache");
                }
                else
                {                    
                    // The default location is "_localWFCache" under the CPM cloud pack path. When
                    // that option is empty, the app's own CPM path is used.
                    string strCachePath = elvezoOptions.Instance.CPMOption.CloudPackPath;

                    if(string.IsNullOrEmpty(strCachePath))
                    {
                        strCachePath = Utils.GetAppCPMLocalPath();       
                    }   
                         
                    strCachePath = Path.Combine( strCachePath, "_localWFCache");
                    if(Utils.IsMacOS())
                    {
                        cachePath = strCachePath + strFolder;
                    }
                    else
                    {
                        cachePath = Path.Combine(strCachePath, strFolder);
                    }
                }

                if (isSplit)
                {
                    string cachFilenameOnly = "";
                    // sFilenameOnly needs at least three characters, and for the last fallback a
                    // ".". Otherwise Substring throws and the catch below logs the error and returns "". For
                    // example "Boom_3" and "Boom_07" both give "Boom_Split.wf", while "Boom.x"
                    // gives "Boom_Split.wf" through the dot.
                    string strPos10 = ritem.sFilenameOnly.Substring(ritem.sFilenameOnly.Length - 3);
                    // Only the last three characters are tested. For example "Take_12" ends in
                    // "_12", which contains "_1", so the cache name is cut at the last underscore
                    // to "Take".
                    if (strPos10.Contains("_1") || strPos10.Contains("_2") || strPos10.Contains("_3") || strPos10.Contains("_4") ||
                        strPos10.Contains("_5") || strPos10.Contains("_6") || strPos10.Contains("_7") || strPos10.Contains("_8") ||
                        strPos10.Contains("_9") || strPos10 == "_10")
                    {
                        cachFilenameOnly = ritem.sFilenameOnly.Substring(0, ritem.sFilenameOnly.LastIndexOf("_"));
                    }
                    else if (strPos10 == "_01" || strPos10 == "_02" || strPos10 == "_03" || strPos10 == "_04" || strPos10 == "_05" ||
                        strPos10 == "_06" || strPos10 == "_07" || strPos10 == "_08" || strPos10 == "_09" || strPos10 == "_10")
                    {
                        cachFilenameOnly = ritem.sFilenameOnly.Substring(0, ritem.sFilenameOnly.LastIndexOf("_"));
                    }
                    else
                    {
                        // When no numbered suffix matches, the extension is dropped at the last
                        // dot.
                        cachFilenameOnly = ritem.sFilenameOnly.Substring(0, ritem.sFilenameOnly.LastIndexOf("."));
                    }
                    cachePath = Path.Combine(cachePath, cachFilenameOnly + "_Split.wf");
                }
                else
                {
                    // Whole files use the full name plus ".wf". For example "Boom.wav" gives
                    // "Boom.wav.wf".
                    cachePath = Path.Combine(cachePath, ritem.sFilenameOnly + ".wf");
                }
                
                // Remote paths outside the AppData folder are switched to forward slashes.
                if(isHTTP && !cachePath.Contains("AppData"))
                    cachePath = cachePath.Replace("\\", "/");
                    
                Utils.DeepLogWrite($"CreateCachePath FINAL: returning cachePath={cachePath}, isCloudPack={isCloudPack}, isPSE={isPSE}, isSES={isSES}, TabState={TabState}");
            }
            catch (Exception ex)
            {
                // Errors are marked only when an activated license reports online mode. Every
                // error is written to the log.
                if(LicenseWindowViewModel.Instance.ActivatedLicense != null && LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().IsOffline == OFFLINE_TYPE.Online )
                    Utils.SetMark("CreateCachePath: Error", true);
    
                Utils.LogWrite(LogEventType.Error, "CreateCachPath: " + ex.Message);
                cachePath = "";
            }
            // Any result containing "encrypted" is turned into an empty path, the same value used
            // for failure, so callers have a single value to test.
            if(cachePath.Contains("encrypted"))
                cachePath = "";

            return cachePath;
        }
        /// <summary>
        /// Reads a drive serial from a folder of the form "&lt;2 chars&gt;&lt;serial&gt;&gt;...".
        /// For example "::ABC123&gt;::\Sounds" gives "ABC123". It returns empty for folders of 11
        /// characters or less, folders with no "&gt;" part after the first, or a first part of 2
        /// characters or less; exceptions also give empty.
        /// </summary>
        private string GetDeviceSerialFromFolder(string folder)
        {
            try
            {
                string[] parts = folder.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries);
                if (folder.Length > 11 && parts.Length >= 2 && parts[0].Length > 2)
                {
                    return parts[0].Substring(2);
                }
            }
            catch { }
            return string.Empty;
        }
        /// <summary>
        /// Remaps a stored source path to the current machine's drives. Remapping is skipped for
        /// Standard or lower versions, for encrypted paths and for URLs. The path comes back
        /// unchanged when nothing matches or anything throws.
        /// </summary>
        public string substPath(string sPath)
        {
            if(Version <= VersionControl.Standard)
            {
                return sPath;
            }
            // Skip encrypted or HTTP(S) paths
            if (Encryption.IsEncrypt(sPath) || sPath.StartsWith("http"))
                return sPath;

            try
            {
                // The drive-ID service is tried first, and any non-empty answer wins over the
                // user's remapping list.
                String remappedPath = AutoRemappingService.GetFolderFromDriveId(sPath);
                if( remappedPath != "")
                {
                    return remappedPath;
                }

                // Rename from/to (native, if tag has saved drive letter already)
                foreach (var item in elvezoOptions.Instance.ReMappingOption.ReMappingItems)
                {
                    if (!item.IsChecked) continue;

                    // Rename from/to (driveletter)
                    if (!string.IsNullOrEmpty(item.FromText) && !string.IsNullOrEmpty(item.ToText))
                    {
                        // A path that already starts with ToText is treated as already remapped
                        // and is skipped. The exception is when FromText itself starts with
                        // ToText, because then the prefix cannot tell the two apart. Only the
                        // leading FromText is swapped.
                        if ( item.FromText.StartsWith(item.ToText) ||  !sPath.StartsWith(item .ToText))
                        {
                            // The prefix match ignores case and only the leading FromText is
                            // swapped. For example FromText "D:\" and ToText "E:\" turn
                            // "d:\Lib\x.wav" into "E:\Lib\x.wav".
                            if (sPath.StartsWith(item.FromText, StringComparison.InvariantCultureIgnoreCase))
                                return item.ToText + sPath.Substring(item.FromText.Length);
                        }
                    }
                }
                // Rename from drive serial to drive letter
                foreach (var item in elvezoOptions.Instance.ReMappingOption.ReMappingItems)
                {
                    // Serial entries are a second pass and only run once no text rule has matched.
                    // Each needs both a serial and a target drive letter.
                    if (!item.IsChecked || string.IsNullOrEmpty(item.FromDriveSerial) || string.IsNullOrEmpty(item.ToDriveLetter)) continue;

                    string folderSerial = GetDeviceSerialFromFolder(sPath);
                    if (!string.IsNullOrEmpty(folderSerial) && folderSerial.ToLower() == item.FromDriveSerial.ToLower())
                    {
                        // The path must split into exactly two parts around ">::\". With target
                        // drive "F:\", "::ABC123>::\Sounds\x" becomes "F:\Sounds\x".
                        string[] parts = sPath.Split(new string[] { ">::\\" }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2)
                        {
                            string newPath = item.ToDriveLetter + parts[1];
                            return newPath;
                        }
                        
                    }
                }
            }
            catch
            {
                return sPath;
            }
            return sPath;
        }
        /// <summary>
        /// Preview always counts as a single selection. The other tabs need exactly one selected
        /// sound in their own list.
        /// </summary>
        public bool isSingleSelected()
        {
            if((TabState ==TabStateEnum.Results && ResultsViewModel.Instance.SelectedSounds.Count == 1)
                || (TabState == TabStateEnum.TagList && TaglistViewModel.Instance.SelectedSounds.Count == 1)
                || (TabState == TabStateEnum.Preview ))
            {
                return true;
            }
            
            
            return false;
        }
        /// <summary>
        /// Preview never counts as empty. Only Results or the Tag List with zero selected sounds
        /// do.
        /// </summary>
        public bool isNoRecordSelected()
        {
            if((TabState == TabStateEnum.Results && ResultsViewModel.Instance.SelectedSounds.Count == 0)
                || (TabState == TabStateEnum.TagList && TaglistViewModel.Instance.SelectedSounds.Count == 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reuses the Results sound objects rather than copying them. Each one first has its real
        /// path updated from the current reversed, extracted and HTTP-extracted state.
        /// </summary>
        public void UpdateSelectedSoundsFromResults()
        {
            List<SoundViewModel> selectedSounds = new List<SoundViewModel>();
            foreach (SoundViewModel item in ResultsViewModel.Instance.SelectedSounds)
            {
                item.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted , bExtractedHttp  );
                selectedSounds.Add(item);
            }
            // The list is replaced as a whole, so readers of SelectedSounds never see a partly
            // built selection.
            SelectedSounds = selectedSounds;
        }
        /// <summary>
        /// Builds a SoundViewModel for each selected tag. If any tag throws, the error is logged
        /// and SelectedSounds still receives the sounds built before it.
        /// </summary>
        public void UpdateSelectedSoundsFromTaglist()
        {
            List<SoundViewModel> selectedSounds = new List<SoundViewModel>();
            try
            {
                foreach (TagViewModel item in TaglistViewModel.Instance.SelectedSounds)
                {
                    // Tags of cloud-pack type 2 that already carry a sound model reuse it, with
                    // only the library copied from the tag.
                    if(item.TagModel.is_cloudpack == 2 && item.SVM != null)
                    {
                        {
                            item.SVM.library = item.TagModel.library;
                        }                        

                        selectedSounds.Add(item.SVM);
                        continue;                         
                    } 
                    
                    // is_split falls back to -1 when the tag has no value. The path is combined
                    // from the tag's raw folder, which may still be encrypted.
                    SoundViewModel sound = new SoundViewModel()
                    {
                        id = item.TagModel.id,
                        description = item.Description,
                        channels = item.Channels,
                        sample_rate = item.TagModel.sample_rate,
                        sync_point = item.TagModel.sync_point,
                        is_split = item.TagModel.is_split ?? -1,
                        track_title = item.TagModel.trackTitle,
                        is_cloudpack = (CloudPackType)item.TagModel.is_cloudpack,
                        path = Path.Combine(item.TagModel.folder, item.TagModel.sFilename),
                        folder = item.TagModel.folder,
                        filename = item.TagModel.sFilename
                    };
                    
                    if(item.TagModel.isReversed)
                    {
                       sound.filename = item.TagModel.tempReversedFile;
                    }
                    else if(item.TagModel.isExtracted)
                    {
                       sound.filename = item.TagModel.sFilename;
                    }
                    string curFolder = "";
                    // The folder is decrypted for every tag, with the fixed key for BH-provided
                    // packs and with the user ID for all other types.
                    if (sound.is_cloudpack == CloudPackType.BHProvided)
                    {
                        curFolder = Encryption.Decrypt(item.TagModel.folder, "CLOUDPACK_KEY_PLACEHOLDER");
                    }
                    else
                    {
                        curFolder = Encryption.Decrypt(item.TagModel.folder, this.strUserID);
                    }

                    // The folder is chosen by priority: reversed temp file, extracted file,
                    // HTTP-extracted file, local cloud copy for a single selection, then the
                    // remapped decrypted folder.
                    if (IsReversed)
                    {
                        sound.folder = substPath(appDataTemp);
                        sound.filename = strTempReversedFile;
                    }
                    else if (WaveformViewModel.Instance.IsExtracted)
                    {
                        sound.folder = substPath(curFolder);
                        sound.filename = item.TagModel.sFilename;
                    }
                    else if( bExtractedHttp)
                    {
                        sound.filename = item.TagModel.sFilename;
                        if (isSingleSelected())
                        {
                            sound.folder =  appDataCloud;
                        }
                        else
                        {
                            sound.folder = substPath(curFolder);
                        }
                        // The HTTP-extracted flag is cleared after its first use, so in a
                        // multi-selection only the first tag takes this branch.
                        bExtractedHttp = false;
                    }
                    else if( isLocalCloud && isSingleSelected() )
                    {
                        // Single-selection local cloud copies are read from the app's cloud
                        // folder.
                        sound.folder = appDataCloud;
                        sound.filename = item.TagModel.sFilename;
                    }
                    else
                    {
                        sound.filename = item.TagModel.sFilename;
                        sound.folder = substPath(curFolder);
                    }

                    string sCheckURL = curFolder;
                    if (sCheckURL.StartsWith("http"))
                    {
                        // Convert backslashes to forward slashes
                        sCheckURL = sCheckURL.Replace("\\", "/");
                        // Ensure URL ends with forward slash for proper comparison
                        if (!sCheckURL.EndsWith("/"))
                        {
                            sCheckURL = sCheckURL + "/";
                        }
                    }
                    
                    // Fix sound.path and sound.folder if they are incorrectly set to drive root
                    if (sound.path.StartsWith("http") && !sound.path.EndsWith(sound.filename) && !sCheckURL.EndsWith(sound.filename))
                    {
                        // A URL path that does not already end with the file name is rebuilt from
                        // the normalised folder plus the file name.
                        sound.path = sCheckURL + sound.filename;
                    }
                    if (sound.folder.StartsWith("http") && !sound.folder.EndsWith(sound.filename) && !sCheckURL.EndsWith(sound.filename))
                    {
                        sound.folder = sCheckURL + sound.filename;
                    }
               

                    // The real path is resolved with reversing and extraction off, because those
                    // states were applied to folder and filename above.
                    sound.UpdateRealPath(false, "", strUserID, false, false );

                    selectedSounds.Add(sound);
                }
            }
            catch (Exception ex)
            {
                // The logged text includes the whole exception, not only its message.
                Utils.LogWrite(LogEventType.Error, "UpdateSelectedSoundsFromTaglist: " + ex);
            }
            SelectedSounds = selectedSounds;
        }
        
        /// <summary>
        /// Cloud-pack items take the cloud waveform route, told whether their full path is a URL.
        /// All other items are drawn from the local file. In both cases the drag button is shown
        /// afterwards.
        /// </summary>
        public void WaveformDraw(SoundViewModel ritem)
        {
            if (ritem.is_cloudpack > CloudPackType.None )
            {
                if (ritem.sFullPath.StartsWith("http"))
                {
                    WaveformCloud(ritem, true);
                }
                else
                {
                    WaveformCloud(ritem, false);
                }
            }
            else
            {
                WaveformCreate(ritem);
            }
            WaveformViewModel.Instance.IsVisibleDragButton = true;

            

        }

        /// <summary>
        /// Downloads a waveform cache file to strCachePath and opens it, or the source audio, in
        /// the shared WaveformEngine. On a timeout or any other failure, the engine opens the
        /// item's full path instead, when it has one.
        /// </summary>
        private async Task DownloadCacheFile(string strCloudWF, string strCachePath, SoundViewModel ritem, bool bDynamicDrawing)
        {           
            Utils.DeepLogWrite("Downloading Cache File: START>> " + strCloudWF);
            try
            {
                // Ensure the directory exists before attempting to download
                string directory = Path.GetDirectoryName(strCachePath);
                // Missing parent folders are created so that the FileStream below can open the
                // file.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Utils.DeepLogWrite("Created directory: " + directory);
                }

                WaveformEngine WFE = WaveformEngine.Instance;
                // The download flag stays set for the whole attempt, and the finally block clears
                // it on success, timeout or error.
                bDownloadingCacheFile = true;

                using (var request = new HttpRequestMessage(HttpMethod.Get, strCloudWF))
                {
                    request.Headers.Add("Connection", "Keep-Alive");

                    // 5초 타임아웃 설정
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        using HttpResponseMessage response = await _httpClient.SendAsync(request, cts.Token);
                        // A non-success status throws here and is handled by the general catch,
                        // which falls back to the local file.
                        response.EnsureSuccessStatusCode();

                        // FileMode.Create overwrites any earlier cache file. The five-second token
                        // covers both the request and the copy.
                        using (var fileStream = new FileStream(strCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fileStream, cts.Token);
                        }

                        System.Diagnostics.Stopwatch perfWatch = System.Diagnostics.Stopwatch.StartNew();
                        // The cache check runs on the sCachePath field. Its result decides whether
                        // the engine opens that cache file or the source audio.
                        bool bChecked = WFE.checkCacheDrawing(sCachePath, true);
                        perfWatch.Stop();
                        WFE.SetColor("Cloud");
                        perfWatch.Restart();

                        // A cache that passed the check is opened as a cache file, and the
                        // waveform colour is set to the cloud colour either way.
                        if (bChecked)
                        {
                            WFE.OpenFile(sCachePath, bChecked, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                        else
                        {
                            string strPath = "";
                            if (ritem.sFolder.StartsWith("http"))
                            {
                                strPath = ritem.sFolder + (ritem.sFolder.EndsWith("/") ? "" : "/") + ritem.sFilenameOnly + ritem.sExtension;
                            }
                            else
                            {
                                strPath = ritem.sFolder + "\\" + ritem.sFilenameOnly + ritem.sExtension;
                            }
                            WFE.OpenFile(strPath, bChecked, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                        perfWatch.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 타임아웃 발생
                Utils.DeepLogWrite("DownloadCacheFile: Request timed out after 5 seconds for URL: " + strCloudWF);
                // A timeout cancels the token and lands here. The engine keeps the cloud colour
                // and draws from the item's full path instead.
                WaveformEngine.Instance.SetColor("Cloud");
                // Try to open the local file instead
                if (!string.IsNullOrEmpty(ritem?.sFullPath))
                {
                    WaveformEngine.Instance.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
            }
            catch (Exception ex)
            {
                int errorCode = ex.HResult;
                Utils.DeepLogWrite("DownloadCacheFile: Error downloading from " + strCloudWF + " - " + ex.Message);
                WaveformEngine.Instance.SetColor("Cloud");
                // Try to open the local file instead
                if (!string.IsNullOrEmpty(ritem?.sFullPath))
                {
                    WaveformEngine.Instance.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
            }
            finally
            {
                // Clearing the flag here means a failed download never leaves it set.
                bDownloadingCacheFile = false;
            }
            Utils.DeepLogWrite("Downloading Cache File: END<<< " + strCloudWF);
        }
    }
}
