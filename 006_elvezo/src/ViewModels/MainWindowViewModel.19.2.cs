using elvezo.Chunks.Writers;
using elvezo.Chunks;
using elvezo.DAL.service;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Models.User;
using elvezo.Model.Enum;
using elvezo.Model;
using elvezo.Models;
using elvezo.Permission;
using elvezo.Services;
using elvezo.ViewModels.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Dock;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Avalonia.Input;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;




#if MAC
using AVFoundation;
using CoreFoundation;
using Foundation;
using MonoMac.AppKit;
using CoreAudio;
using AudioToolbox;
using AppKit;
using System.Runtime.InteropServices;
using CoreGraphics;
#else
using SharpHook;
using elvezo.Tcp;
using Window = Avalonia.Controls.Window;



#endif

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    public bool DoAllFilesExist(List<SoundViewModel> sounds)
    {
        if (Utils.IsAltKeyDown())
            return true;

        foreach (var sound in sounds)
        {
            var file = sound.GetFullPath();
            if (sound is PSESoundViewModel || sound is SESSoundViewModel)
                continue;

            if (file.StartsWith("http") || file.StartsWith("Encrypted"))
            {
                Utils.SetMark($"Drag HTTP Files from DnD Bar:", false, true);
                return false;
            }

            if (sound.is_split == -2)
            {
                var files = sound.SplitSounds;
                foreach (var splitFile in files)
                {
                    if (!File.Exists(splitFile.GetFullPath()))
                    {
                        Utils.SetMark($"Split Files are Missing:", false, true);
                        return false;
                    }
                }
            }
            else
            {
                if (!File.Exists(file))
                {
                    if (sounds.Count > 1)
                        Utils.SetMark($"Some Files are Missing: 3", false, true);
                    else
                        Utils.SetMark($"This File is Missing: 4", false, true);
                    return false;
                }
            }
        }
        return true;
    }

    public bool DoAllFilesExist(List<string> paths)
    {
        if (Utils.IsAltKeyDown())
            return true;

        foreach (var path in paths)
        {
            if (path.StartsWith("http") || path.StartsWith("Encrypted"))
            {
                Utils.SetMark($"Drag HTTP Files from DnD Bar:", false, true);
                return false;
            }

            if (!File.Exists(path))
            {
                if (paths.Count > 1)
                    Utils.SetMark($"Some Files are Missing:", false, true);
                else
                    Utils.SetMark($"This File is Missing:", false, true);
                return false;
            }
        }
        return true;
    }

    public bool CheckURLExists(string url)
    {
        bool result = false;
        HttpWebResponse? webResponse = null;
        try
        {
            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Timeout = 2500; //2.5 segundos de time out
            webRequest.Method = "HEAD";
            webResponse = (HttpWebResponse)webRequest.GetResponse();
            result = true;
        }    
        catch (WebException webException)
        {
            
        }
        catch (Exception ex1)
        {         
            
        }
        finally
        {
            if(webResponse != null)
                webResponse.Close();
        }
        return result;
    }

    private async void ProcessFileDrag(PointerEventArgs e, bool isCopied = false)
    {
        Instance.soundPlayer.Pause();
        try
        {
            Permission.Permission.ClearCliboardFile();
            Console.WriteLine("DoDND--------------");
            if (!isCopied)
            {
                for (int i = 0; i < filesDrag.Count; i++)
                {
                    Console.WriteLine(filesDrag[i]);
                    Permission.Permission.SetClipboardFile(filesDrag[i]);
                }
            }
            else
            {
                foreach(var file in filesToSpot)
                {
                    Console.WriteLine(file);
                    Permission.Permission.SetClipboardFile(file);
                }
            }
            Permission.Permission.PushClipboardFile();
            if (isForceRef)
            {
                var selectedTagModels = Instance.GetSelectedTagModels();
                if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
                    elvezoOptions.Instance.XferStoreOption.XferStores = [];

                foreach (var tagModel in selectedTagModels)
                {
                    NodeTreeViewModel.Instance.AddXferHistory(tagModel);
                }
            }

            BringToForeground();
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"DoDnD: " + ex.Message);
        }
        finally
        {
            IsDnDFromWaveform = false;
            IsDragging = false;
        }
    }

    public async void ApplyUCSToFiles(IChildItemBase item, int dndCount)
    {
        soundPlayer.Pause();
        foreach (SoundViewModel sound in ResultsViewModel.Instance.SelectedSounds)
        {
            if (sound.is_cloudpack == CloudPackType.Prod)
            {
                Utils.ShowInfoMessage(LogEventType.Info,"Can't Apply UCS the PSE files");
                return;
            }
        }
        List<SoundViewModel> splitFiles = ResultsViewModel.Instance.SelectedSounds.Where(x => x.is_split == -2).ToList();

        if (splitFiles.Count > 0)
        {
            await Utils.ShowDialog("Split Files Detected:", "Split files currently can NOT have UCS applied to them as it's very complex to add.  If you need this feature then please send us a request, but it's probably best just to batch interleave them and use channel extraction in the new modern era.  ;-)", true);
            if (splitFiles.Count == ResultsViewModel.Instance.SelectedSounds.Count)
                return;
        }

        MetadataUCSOption metaDataOption = elvezoOptions.Instance.MetadataUCSOption;

        string strOptions = Environment.NewLine + Environment.NewLine +
            "Current Options:\r\n" +
            $"Add CatID to [filename] = " + metaDataOption.IsAddCatIDToFilename.ToString().ToUpper() + Environment.NewLine +
            $"Burn Into Metadata also = " + metaDataOption.IsBurnIntoMetadataAlso.ToString().ToUpper() + Environment.NewLine + Environment.NewLine +
            "TIP: Hold the 'SHIFT' key to skip this message in the future ... ;-)";

        string strS = "";
        if (dndCount > 1)
            strS = "s";
        string strTitle = "";
        string strMessage1 = "";
        string category = "";
        string subcat = "";
        string catshort = "";
        string catId = "";
        if(item is UCSItem ucsItem)
        {            
            strTitle = "Change UCS [Cat/SubCat]?";
            strMessage1 =
                $"Apply UCS Category '{ucsItem.Owner.Title}/{ucsItem.Title}' to {dndCount} record{strS}?" + strOptions;
            category = ucsItem.Owner.Title;
            subcat = ucsItem.Title;
            catshort = ((UCSDataModel)ucsItem.Tag).CatShort;
            catId = ((UCSDataModel)ucsItem.Tag).CatID;
        }else if(item is UCSRoot ucsRoot)
        {
            strTitle = "Change UCS [category]?";
            strMessage1 =
                $"Apply UCS Category '{ucsRoot.Title}' to {dndCount} record{strS}?" + strOptions;
            category = ucsRoot.Title;
        }

        if (Utils.LastSpecialKeyDown != Key.LeftShift)
        {
            ContentDialogResult result = await Utils.ShowQuestion(strTitle,
            strMessage1);
            if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                return;
        }     

        bool isProgressDialog = ResultsViewModel.Instance.SelectedSounds.Count > 1 ? true : false;
        if (isProgressDialog)
        {
            IsVisibleCancelButton = true;
            IsVisibleProgressBar = true;
            ProgressDialogIsEnableCancel = false;
            ProgressDialogValue = 0;
            ProgressDialogIsIndeterminate = false;
            ShowProgressDialog("Updating UCS/Category...", "Please wait");
        }

        IDBProvider dbProvider = ((App)(Avalonia.Application.Current)).GetDBProvider();
        RxApp.TaskpoolScheduler.Schedule((async () =>
        {
            Dictionary<string, string> oldNewFiles = new Dictionary<string, string>();
            var changedCount = 0;
            if(isProgressDialog)
                dbProvider.BeginTransaction();
            foreach (SoundViewModel sound in ResultsViewModel.Instance.SelectedSounds)
            {
                if(sound.is_split != -2)
                {
                    changedCount += 1;
                    var file = sound.GetFullPath();
                    var folder = Path.GetDirectoryName(file);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        ProgressDialogSubTitle = "Processing: " + Utils.TruncateMiddle(Path.GetFileName(file), 40);
                        ProgressDialogValue = ((double)changedCount / (double)ResultsViewModel.Instance.SelectedSounds.Count) * 100;
                    });
                    if (!Encryption.IsEncrypt(folder) && !folder.StartsWith("http"))
                    {
                        sound.category = category;
                        sound.subcategory = subcat;
                        sound.short_id = catshort;
                        if(metaDataOption.IsAddCatIDToFilename && catId.Length > 0)
                        {
                            string oldFile = sound.GetFullPath();
                            string oldFilename = sound.filename;
                            string oldPath = sound.path;
                            sound.filename = catId + "_" + GetFileNameWithUCS(sound.filename);
                            sound.path = Path.Combine(Path.GetDirectoryName(sound.path), sound.filename);
                            if (File.Exists(oldFile))
                            {
                                bool isMoved = false;
                                try
                                {
                                    string oldWfCachePath = Path.Combine(Path.GetDirectoryName(sound.GetFullPath()), "_wfCache");
                                    File.Move(oldFile, sound.GetFullPath());
                                    isMoved = true;
                                    //rename .wf wave cache
                                    string oldFilenameOnly = Path.GetFileNameWithoutExtension(oldFile);
                                    string newFilenameOnly = Path.GetFileNameWithoutExtension(sound.filename);
                                    string oldWfCacheFile = Path.Combine(oldWfCachePath, oldFilenameOnly + ".wf");
                                    string newWfCacheFile = Path.Combine(oldWfCachePath, newFilenameOnly + ".wf");
                                    if (File.Exists(newWfCacheFile))
                                        File.Delete(newWfCacheFile);
                                    if (File.Exists(oldWfCacheFile))
                                        File.Move(oldWfCacheFile, newWfCacheFile);
                                }
                                catch (Exception ex)
                                {
                                    Utils.LogWrite(LogEventType.Error, ex.Message);
                                    if (!isMoved)
                                    {
                                        sound.filename = oldFilename;
                                        sound.path = oldPath;
                                    }
                                }                                                              
                            }
                            if (oldFile != sound.GetFullPath())
                                oldNewFiles.Add(oldFile, sound.GetFullPath());
                        }

                        try
                        {
                            if(!isProgressDialog)
                                await dbProvider.OnUpdateSound(sound.Model);
                            if (dndCount == 1)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    ResultsViewModel.Instance.FillDetailsPanel(sound);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            changedCount -= 1;
                            Utils.LogWrite(LogEventType.Error, ex.Message);
                        }

                        //metadata
                        if(metaDataOption.IsBurnIntoMetadataAlso)
                        {
                            try
                            {
                                if (category.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), $"{sound.id}", "category", category);
                                if (subcat.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), $"{sound.id}", "subcategory", subcat);
                                if (catshort.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), $"{sound.id}", "short_id", catshort);
                            }
                            catch(Exception ex)
                            {
                                Utils.LogWrite(LogEventType.Error, ex.Message);
                            }
                            
                        }
                    }
                }                        
            }
            if(isProgressDialog)
                dbProvider.CommitTransaction();
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                if (oldNewFiles.Count > 0)
                    NodeTreeViewModel.Instance.Collections.RenameFiles(oldNewFiles);

                if(subcat.Length > 0)
                    Utils.SetMark(changedCount.ToString() + $" record{strS} added to '{category}/{subcat}'", true, false);
                else
                    Utils.SetMark(changedCount.ToString() + $" record{strS} added to '{category}'", true, false);

                HideProgressDialog();
            });
        }));
    }

    public void ApplyMetadata(string file, string id, string field, string value)
    {
        MetadataUCSOption metaUCSOption = elvezoOptions.Instance.MetadataUCSOption;
        ApplyMetadata(file, id, field, value, metaUCSOption.IsID3Edit, metaUCSOption.IsLISTEdit, metaUCSOption.IsiXMLEdit, metaUCSOption.IsBextEdit);
    }

    public void ApplyMetadata(string file, string id, string field, string value, bool isID3Edit, bool isLISTEdit, bool isiXMLEdit, bool isBextEdit)
    {
        SoundPlayer.Instance.Pause();
        SoundPlayer.Instance.KillBASS();
        if (IsReversed || WaveformViewModel.Instance.IsExtracted)
        {
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                BeepPlayer.Play(elvezoOptions.Instance.PersonalizeOption.ErrorAlert);
                Utils.SetMark($"Not Allowed with Temp Files:", true, false);
            });
            return;
        }
        string strField = field;
        string strValue = value;
        string strFile = substPath(file);
        bool isWave = Utils.isWaveFile(strFile);
        bool isAIFF = Utils.isAiffFile(strFile);
        bool isMp3 = Utils.isMP3File(strFile);

        if (isID3Edit && ID3ChunkWriter.CheckFieldInList(strField, isWave || isAIFF))
        {
            //explorer files fail if they are locked, which for sync folder is all the time, so lets check first if they are locked and in sync folder, if so not write at all
            if(strFile.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox"))
                return;
            if((strFile.ToLower().Contains("google drive") && Utils.IsProcessRunnning("googledrivesync")))
                return;
            if(strFile.ToLower().Contains("onedrive"))
                return;
        }

        // allows file writes to be done faster (before waveforming file was locking the read stream so writes were locked out)  
        MyWaveForm currentWaveForm = MyWaveForm.Instance;
        WaveformEngine.Instance.CancelBuildAsync = true;
        MyWaveForm.Instance = currentWaveForm;


        //LIST
        bool bIsSuccess = true;
        if (isLISTEdit && isWave && LISTChunkWriter.CheckFieldInList(strField))
        {
            LISTChunkWriter listChunk = new LISTChunkWriter();
            if (listChunk.Open(strFile))
            {
                listChunk.FillFromResults(Convert.ToInt64(id));
                if (!listChunk.Write())
                {
                    return;
                }
            }
        }

        if (isID3Edit && (isWave || isAIFF) || isMp3)
        {
            if (ID3ChunkWriter.CheckFieldInList(strField, isWave || isAIFF))
            {
                using (var id3Chunk = new ID3ChunkWriter(strFile))
                {
                    id3Chunk.FillFromResults(Convert.ToInt64(id), selectedSounds: ResultsViewModel.Instance.SelectedSounds);
                    bIsSuccess = (bool)id3Chunk.setNewValue(strField, strValue, isWave || isAIFF);
                    if (!bIsSuccess)
                    {
                        return;
                    }
                }
            }
        }


        if (isiXMLEdit && (isWave || isAIFF))
        {
            var xmlParmType = iXMLTailWriter.GetiXMLParameterType(strField);
            if (xmlParmType != iXMLParameterType.None)
            {
                using (var iXMLTail = new iXMLTailWriter(true))
                {
                    if (iXMLTail.Open(strFile))
                    {
                        if (!iXMLTail.iXMLSteinbergExists)
                            iXMLTail.FillFromResults(Convert.ToInt64(id));
                        iXMLTail.SetiXMLParameter(xmlParmType, strValue);
                        iXMLTail.SetiXMLSTMediaAlbumOrCompany(xmlParmType, strValue);
                        if (!iXMLTail.Write())
                        {
                            return;
                        }
                    }
                }
            }
        }

        if (isBextEdit && (isWave || isAIFF))
        {
            if (BextTransferWriter.CheckFieldInList(strField))
            {
                using (var writer = new BextTransferWriter(false))
                {
                    if (writer.Open(strFile))
                    {
                        writer.FillFromResults(Convert.ToInt64(id));
                        writer.Write(false);
                    }
                }
            }
        }
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            MetadataViewModel.Instance.DisplayMetaChunks(false);
        });
    }

    private string GetFileNameWithUCS(string fileName)
    {
        string retVal = fileName;
        string[] name = fileName.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
        string id = name[0];
        bool isInCol = false;
        foreach(IChildItemBase item in UCSTreeViewModel.Instance.Items)
        {
            foreach(IChildItemBase child in item.Children)
            {
                UCSDataModel model = ((UCSItem)child).Tag as UCSDataModel;
                if (id == model.CatID)
                {
                    isInCol = true;
                    break;
                }
            }
            if(isInCol) 
            { 
                break;
            }
        }
        if (isInCol)
        {
            retVal = "";
            for(int i = 1; i < name.Length; i++)
            {
                retVal += name[i] + "_";
            }
            if (retVal.EndsWith("_"))
                retVal = retVal.Substring(0, retVal.Length - 1);
        }
        return retVal;
    }

    public List<TagModel> GetSelectedTagModels()
    {
        List<TagModel> list = new List<TagModel>();
        int channels = WaveformViewModel.Instance.extractedChans.Count;
        int[] extractedChanNums = null;
        bool isSingle = isSingleSelected();
        if (isSingle)
        {
            extractedChanNums = new int[channels];
            for (int i = 0; i < channels; i++)
                extractedChanNums[i] = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
        }

        int wavLen = -1;
        if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave[0].Count() > 0)
            wavLen = MyWaveForm.Instance.Wave[0].Count();

        int currTagId = TaglistViewModel.Instance.GetTagCount();
        var sounds = ResultsViewModel.Instance.SelectedSounds;
        foreach (var sound in sounds)
        {
            string folder = "";
            string file = sound.filename;
            if (Utils.IsMacOS())
            {
                if(sound.is_cloudpack == CloudPackType.Dufx)
                {
                    folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, "DUFX_KEY_PLACEHOLDER"));
                    file = Path.GetFileName(Encryption.Decrypt(sound.path, "DUFX_KEY_PLACEHOLDER"));
                }
                else
                {
                    folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, strUserID));
                    file = Path.GetFileName(Encryption.Decrypt(sound.path, strUserID));
                }
                
                
            }
            else
            {
                if (sound.is_cloudpack == CloudPackType.Dufx)
                    folder = Encryption.Decrypt(sound.folder, "DUFX_KEY_PLACEHOLDER");
                else
                    folder = Encryption.Decrypt(sound.folder, strUserID);
            }
            string fullFile = Path.Combine(folder, file);
            if (Encryption.IsEncrypt(fullFile))
            {
                if (sound.is_cloudpack == CloudPackType.Dufx)
                {
                    fullFile = Encryption.Decrypt(sound.path, "DUFX_KEY_PLACEHOLDER");
                }
                else
                {
                    fullFile = Encryption.Decrypt(sound.path, Instance.strUserID);
                }
            }
            if (fullFile.ToLower().StartsWith("http") && isSingleSelected())
            {
                isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, sound.filename));
                if (isLocalCloud)
                {
                    folder = appDataCloud;
                    fullFile = Path.Combine(appDataCloud, sound.filename);
                }
            }

            bool markInVisible = WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance.zoomed || Instance.IsReversedRegion;
            long b_start_bytes = -1;
            long b_end_bytes = -1;
            double b_start_time = -1;
            double b_end_time = -1;
            if (isSingle)
            {
                b_start_time = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                b_end_time = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                if (Instance.IsReversedRegion)
                {
                    b_start_bytes = WaveformViewModel.Instance._zoomStartBytesForRev;
                    b_end_bytes = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else
                {
                    if (WaveformViewModel.Instance.mrkInYellowVisible)
                    {
                        b_start_bytes = WaveformViewModel.Instance._rangeStart;
                        b_end_bytes = WaveformViewModel.Instance._rangeEnd;
                    }
                    else
                    {
                        b_start_bytes = WaveformViewModel.Instance._zoomStartBytes;
                        b_end_bytes = WaveformViewModel.Instance._zoomEndBytes;
                    }
                }                
            }
            TagModel tagModel = new TagModel(TagModel)
            {
                id = sound.id.Value,
                sFullPath = fullFile,
                sFilename = sound.filename,
                tagId = currTagId,
                folder = folder,
                length = sound.length.Value,
                channels = (int)sound.channels,
                description = sound.description,
                category = sound.category,
                subcategory = sound.subcategory,
                sample_rate = (int)sound.sample_rate,
                bit_depth = (int)sound.bit_depth,
                comments = sound.comments,
                sync_point = sound.sync_point.Value,
                pitch = SoundPlayer.Instance.Pitch,
                pitchFx = SoundPlayer.Instance.PitchFX,
                speed = SoundPlayer.Instance.Speed,
                isChecked = true,
                mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible,
                mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
                startSec = b_start_time,
                endSec = b_end_time,
                startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                zoomStartBytes = b_start_bytes,
                zoomEndBytes = b_end_bytes,
                extractedChannels = extractedChanNums,
                extractedChanNum = 0,
                isSummed2Mono = isSingle ? IsSummed2Mono : false,
                isDMixMono = isSingle ? IsDmixMono : false,
                isReversed = isSingle ? IsReversed : false,
                isReversedRegion = isSingle ? IsReversedRegion : false,
                isSplitFiles = isSingle ? elvezo.Services.SoundPlayer.Instance._IsSplitFiles : false,
                isExtracted = isSingle ? WaveformViewModel.Instance.IsExtracted : false,
                solo = isSingle ? iSoloed : 0,
                splitCount = elvezo.Services.SoundPlayer.Instance._IsSplitFiles ? elvezo.Services.SoundPlayer.Instance.SplitCount : 0,
                isDMixStereo = isSingle ? QAPViewModel.Instance.IsDmixStereo : false,
                isFalseModel = false,
                totalBytes = MyWaveForm.Instance.TotalSampleCount * 2,
                frameCount = isSingle ? wavLen : 0,
                tempReversedFile = isSingle && IsReversed ? strTempReversedFile : "",
                // IMPORTANT:  DO NOT REMOVE; keeps original zoom flag for Auto-Write @2nd level audition
                isZoomed = isSingle ? WaveformViewModel.Instance._zoomed : false
            };
            currTagId++;
            list.Add(tagModel);
        }

        return list;
    }

    internal void AddFilesToGroup(GroupItem groupItem)
    {
        var selectedSounds = ResultsViewModel.Instance.SelectedSounds;
        if (selectedSounds.Count == 0)
            return;

        foreach (SoundViewModel sound in selectedSounds)
        {
            if (sound.is_cloudpack == CloudPackType.Prod)
            {
                Utils.ShowInfoMessage(LogEventType.Info,"Can't Add PSE files to Group");
                return;
            }
        }

        bool isBigList = ResultsViewModel.Instance.SelectedSounds.Count > 200;
        if (isBigList)
        {
            IsVisibleCancelButton = true;
            IsVisibleProgressBar = true;
            ProgressDialogIsEnableCancel = false;
            ProgressDialogValue = 0;
            ProgressDialogIsIndeterminate = true;
            ShowProgressDialog("Adding Sounds ...", "Please wait");
        }

        RxApp.TaskpoolScheduler.Schedule((async () =>
        {
            // remove duplicates from selected sounds list
            List<SoundViewModel> sounds = selectedSounds.GroupBy(a => a.uuid).Select(x => x.First()).ToList();
            int selectedListCount = selectedSounds.Count;
            int count = 0;

            foreach (var sound in sounds)
            {
                count += 1;
                if(isBigList)
                {
                    ProgressDialogValue = (double)((double)count / (double)selectedListCount) * 100;
                }
                await elvezo.ViewModels.NodeTree.GroupTreeViewModel.Instance.Groups.AddFile(sound.Model);
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    Utils.SetMark("Sounds Added to Group...", true, false);
                });
            }
            if (isBigList)
                HideProgressDialog();            
        }));
    }

    public async void CombineImport(long importId, long targetImportId)
    {
        if (Instance.Version == VersionControl.PreFree)
        {
            Utils.ShowMessage(LogEventType.Error, $"Merge Imports:", $"The Merging and Rescanning of 'Imports' NOT possible in the FREE Edition.  Upgrade to a Premium version to get this ability.");
            return;
        }

        IDBProvider? dbProvider = ((App)(Avalonia.Application.Current)).GetDBProvider();
        if (dbProvider != null)
        {
            IChildItemBase? fromImportItem = NodeTreeViewModel.Instance.Imports.Children.Where(item => item.Id == importId).FirstOrDefault();
            IChildItemBase? targetImportItem = NodeTreeViewModel.Instance.Imports.Children.Where(item => item.Id == targetImportId).FirstOrDefault();
            if (fromImportItem != null && targetImportItem != null)
            {
                if (fromImportItem.Id == targetImportItem.Id)
                {
                    Utils.ShowInfoMessage(LogEventType.Error, $"Merge Imports:", $"You can't drag an 'Import' to into itself.");
                    return;
                }

                ContentDialogResult result = await Utils.ShowQuestion("Merge Imports:", $"Combine '{fromImportItem.Title}' into '{targetImportItem.Title}'?\r\n" +
                    "NOTE: This Can NOT be undone.");
                if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                    return;

                ShowWaitDialog("Merging Imports...");
                
                RxApp.TaskpoolScheduler.Schedule((() => {
                    dbProvider.CombineImport(fromImportItem.Id, targetImportItem.Id);
                    RxApp.MainThreadScheduler.Schedule(() => {
                        NodeTreeViewModel.Instance.Clear(ImportType.Imports, false, false);
                        NodeTreeViewModel.Instance.FillImports();
                        Utils.SetMark($"Import '{targetImportItem.Title}' was updated with records from '{fromImportItem.Title}'");
                        CloseWaitDialog();
                    });
                    
                }));
            }
        }
    }

    internal void ShowImportWindow(string[]? paths = null, ImportItem? importItem = null, bool isNASDrive = false)
    {
        soundPlayer.Pause();

        var vm = ImportWindowViewModel.Instance;
        vm.Clear();
        vm.CloseAction += () =>
        {
            IsVisibleImportView = false;
        };
        if (paths != null && paths.Length > 0)
        {            
            vm.FromDnD(paths, importItem);
        }
        if (isNASDrive)
        {            
            vm.IsEnabledHardDriveIds = false;
            // this one toggles between false (drive id) to true (drive letter)
            vm.IsUseDriveLetters = true;
        }            
        else
        {
            vm.IsEnabledHardDriveIds = true;
        }

        IsVisibleImportView = true;
    }
}
