/*
 * Handles several actions on the selected sounds: putting them on the system clipboard for
 * drag-out, applying a UCS category or subcategory, writing metadata chunks into the audio files,
 * building TagModel snapshots, opening the import view and storing pitch and QAP settings.
 * ApplyUCSToFiles checks permission and confirms on the UI thread, then loops over the selected
 * sounds on the task pool and posts progress and results back to the main thread. For each sound
 * it can rename the file and its waveform cache, update the database, and call ApplyMetadata once
 * per non-empty field. ApplyMetadata runs the LIST, ID3, iXML, bext and FLAC writers in turn.
 * ProcessFileDrag uses GetSelectedTagModels, which also sets the shared isLocalCloud field that
 * the bext writer in ApplyMetadata reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Core;
using FluentAvalonia.UI.Windowing;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Views;
using elvezo.Database;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Permission;
using elvezo.Chunks.Writers;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Key = Avalonia.Input.Key;
using Newtonsoft.Json.Linq;
using Avalonia.Controls.Primitives;
using System.Text.RegularExpressions;
using ProcessThread = System.Diagnostics.ProcessThread;
using System.Threading;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using elvezo.Helper;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models.Options;
using Color = Avalonia.Media.Color;
using Encryption = elvezo.Helper.Encryption;
using Point = Avalonia.Point;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    #region --方法--

    /// <summary>
    /// Holding Alt makes this return true without any check. Otherwise it stops at the first path
    /// that fails: a path that looks remote or encrypted, or one missing on disk. It sets a mark
    /// and returns false, so the paths after it are never checked. An empty list returns true.
    /// </summary>
    public bool DoAllFilesExist(List<string> paths)
    {
        if (Utils.IsAltKeyDown()) return true; //IGNORE CHECK!
        foreach (var path in paths)
        {
            // The remote and encrypted test runs before File.Exists for each path. StartsWith here
            // is case-sensitive, so a path beginning with "HTTP" falls through to the existence
            // check.
            if (path.StartsWith("http") || path.StartsWith("Encrypted"))
            {
                Utils.SetMark("Drag HTTP Files from DnD Bar:", false, true);
                return false;
            }
            if (!File.Exists(path))
            {
                // The wording depends on how many paths were passed, not on how many are actually
                // missing.
                if(paths.Count > 1)
                    Utils.SetMark("Some Files are Missing:", false, true);
                else
                    Utils.SetMark("This File is Missing:", false, true);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sends a HEAD request with a 2500 ms timeout and returns true only if GetResponse completes
    /// without throwing. HttpWebRequest raises WebException for error status codes and timeouts, so
    /// those give false. Any other exception, such as one from WebRequest.Create on a malformed
    /// URI, is caught by the outer handler and also gives false.
    /// </summary>
    public bool CheckURLExists(String url) {
        bool result = false;
        HttpWebResponse httpWebResponse = null;
        try 
        {
            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Timeout = 2500;
            webRequest.Method = "HEAD";
            try
            {
                httpWebResponse = (HttpWebResponse) webRequest.GetResponse();
                result = true;
            }
            catch (WebException ex) {
            }
            finally {
                // The response is closed in finally, so a successful check releases its connection
                // even though only the boolean is kept.
                if (httpWebResponse != null) {
										httpWebResponse.Close();
                }
            }
        }
        catch (Exception ex) {
        }
        return result;
    }

    /// <summary>
    /// Pauses playback, then rebuilds the platform clipboard file list from filesDrag for a normal
    /// drag, or from filesToSpot when isCopied is true, and pushes it. The steps must run in this
    /// order: clear, add each file, push. Clearing first keeps files from an earlier drag out of
    /// the list.
    /// </summary>
    private async void ProcessFileDrag(PointerEventArgs e, bool isCopied = false)
    {
        Instance.soundPlayer.Pause();
        try
        {
            elvezo.Permission.Permission.ClearCliboardFile();
            
            Console.WriteLine("DoDND--------------");
            if (!isCopied)
            {

                for (int i = 0; i < filesDrag.Count; i++)
                {
                    Console.WriteLine(filesDrag[i]);
                    elvezo.Permission.Permission.SetClipboardFile(filesDrag[i]);
                }
            }
            else
            {
                foreach (string f in filesToSpot)
                {
                    Console.WriteLine(f);
                    Permission.Permission.SetClipboardFile(f);
                }
            }

            // Push runs once, after every file has been added, so the clipboard receives the whole
            // set together.
            elvezo.Permission.Permission.PushClipboardFile();

            if (isForceRef)
            {
                // Each snapshot from GetSelectedTagModels becomes one transfer-history entry. For
                // a single remote selection, that call may also switch isLocalCloud and the path
                // to the local cloud copy.
                var items = Instance.GetSelectedTagModels();
                // XferStores is made non-null before any history is added, so a missing stored
                // list becomes an empty one rather than null.
                if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
                {
                    elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
                }

                foreach (var item in items)
                {
                    NodeTreeViewModel.Instance.AddXferHistory(item);
                }
            }
            BringToForeground();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, "DoDnD: " + ex.Message);
        }
        finally
        {
            // The drag flags are reset in finally, so an exception during the clipboard work still
            // leaves the view out of dragging mode.
            IsDnDFromWaveform = false;
            IsDragging = false;
        }
    }

    /// <summary>
    /// Returns early in three cases: the permission check fails, any selected sound is a PSE file
    /// (this aborts the whole batch), or every selected sound is a split file (is_split == -2).
    /// Split files mixed with other sounds are skipped and the rest are processed. The item decides
    /// the scope: a UCSItem supplies category, subcategory, short ID and CatID, while a UCSRoot
    /// supplies only the category. Any other item leaves all four values empty.
    /// </summary>
    public async void ApplyUCSToFiles(IChildItemBase item, int dndCount)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.ApplyUCSToFiles))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ApplyUCSToFiles);
            Utils.ShowInfoMessage(LogEventType.Warn, "Permission Denied:", message);
            return;
        }
        soundPlayer.Pause();

        foreach (var s in ResultsViewModel.Instance.SelectedSounds)
        {
            if (s.is_cloudpack == CloudPackType.PSE_FILE)
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Can't Apply UCS the PSE files");
                return;
            }
        }
        List<SoundViewModel> splitFiles = ResultsViewModel.Instance.SelectedSounds.Where(x => x.is_split == -2).ToList();

        if (splitFiles.Count > 0)
        {
            await Utils.ShowDialog("Split Files Detected:", "Split files currently can NOT have UCS applied to them as it's very complex to add.  " +
                "If you need this feature then please send us a request, but it's probably best just to batch interleave them and use channel extraction in the new modern era.  ;-)");
            if (splitFiles.Count == ResultsViewModel.Instance.SelectedSounds.Count)
                return;
        }

        MetadataUCSOption metaDataOption = elvezoOptions.Instance.MetadataUCSOption;
        // Option summary appended to the confirmation text, so the user can see whether renaming
        // and metadata burning are on before confirming.
        string addMore = Environment.NewLine + Environment.NewLine + "Current Options:"
                                                                   + "\r\nAdd CatID to [filename] = " +
                                                                   metaDataOption.IsAddCatIDToFilename
                .ToString().ToUpper()
                                                                   + Environment.NewLine + "Burn Into Metadata also = " +
                                                                   metaDataOption.IsBurnIntoMetadataAlso.ToString()
                                                                       .ToUpper()
                                                                   + Environment.NewLine + Environment.NewLine +
                                                                   "TIP: Hold the 'SHIFT' key to skip this message in the future ... ;-)";

        // Plural suffix for the messages; dndCount 3 gives "3 records", and dndCount 1 gives "1
        // record".
        string sS = "";
        if (dndCount > 1) sS = "s";
        string message1 = "";
        string message2 = "";
        string category = "";
        string subcat = "";
        string catshort = "";
        string catId = "";

        // Subcategory drop: Owner is the parent category, and the Tag is cast to UCSDataModel to
        // read CatShort and CatID.
        UCSItem ucsSubItem = item as UCSItem;
        if (ucsSubItem != null)		//INSIDE CATEGORY 
        {
            message1 = "Change UCS [Cat/SubCat]?";
            message2 = $"Apply UCS Category '{ucsSubItem.Owner.Title}/{ucsSubItem.Title}' to {dndCount} record{sS}?" + addMore;
            category = ucsSubItem.Owner.Title;
            subcat = ucsSubItem.Title;
            catshort = ((UCSDataModel)ucsSubItem.Tag).CatShort;
            catId = ((UCSDataModel)ucsSubItem.Tag).CatID;
        }
        else
        {
            // Category drop: subcat, catshort and catId stay empty. Filename prefixing therefore
            // never runs, and only the category is burned into metadata. The sound's subcategory
            // and short_id are still overwritten with empty strings.
            UCSRoot ucsCategory = item as UCSRoot;
            if (ucsCategory != null)		//ON TOP OF CATEGORY 
            {
                message1 = "Change UCS [category]?";
                message2 = $"Apply UCS Category '{ucsCategory.Title}' to {dndCount} record{sS}?" + addMore;
                category = ucsCategory.Title;
            }
        }

        // Only the left Shift key, as recorded in LastSpecialKeyDown, skips the question. Any
        // dialog result other than Primary cancels before anything is changed.
        if (Utils.LastSpecialKeyDown != Key.LeftShift)
        {
            if (await Utils.ShowQuestion(message1, message2) != ContentDialogResult.Primary)
            {
                return;
            }
        }

        // The progress dialog is shown only for a multi-sound selection. The progress properties
        // are still updated for a single sound.
        if (ResultsViewModel.Instance.SelectedSounds.Count > 1)
        {
            IsVisibleCancelButton = true;
            IsVisibleProgressBar = true;
            ProgressDialogIsEnableCancel = false;
            ProgressDialogValue = 0;
            ProgressDialogIsIndeterminate = false;
            ShowProgressDialog("Updating UCS/Category:", "Please wait...", "", true);
        }

        // The database provider is resolved on the calling thread before the work moves to the
        // task pool.
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        // The loop runs on the task pool. Every UI property change and view-model refresh inside
        // it is posted to RxApp.MainThreadScheduler.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            // Maps each renamed file's old full path to its new one. The node tree collections are
            // updated from this map only after the loop ends.
            Dictionary<string, string> oldNewFiles = new Dictionary<string, string>();
            int changedCount = 0;

            foreach (var sound in ResultsViewModel.Instance.SelectedSounds)
            {
                if (sound.is_split != -2)
                {
                    string file = sound.GetFullPath();
                    // changedCount counts sounds attempted and is lowered again if the database
                    // update fails. The progress lambda reads changedCount when it runs on the
                    // main thread. For example, with a value of 2 out of 4 selected it shows 50.
                    changedCount++;
                    string docPath = Path.GetDirectoryName(file);

                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        ProgressDialogSubTitle = "Processing: " +
                                                 Helper.Utils.TruncateMiddle(Path.GetFileName(file), 40);
                        ProgressDialogValue = (double)changedCount /
                                              ResultsViewModel.Instance.SelectedSounds.Count * 100;
                    });

                    // Sounds in an encrypted or remote folder get no field, file, database or
                    // metadata changes.
                    if (!Encryption.IsEncrypt(docPath) && !docPath.StartsWith("http"))
                    {
                        sound.category = category;
                        sound.subcategory = subcat;
                        sound.short_id = catshort;
                        // Renaming needs the option enabled and a non-empty CatID, which only a
                        // subcategory drop provides.
                        if (metaDataOption.IsAddCatIDToFilename && catId.Length > 0)
                        {
                            string oldFullPath = sound.GetFullPath();
                            string oldFilename = sound.filename;
                            string oldPath = sound.path;
                            bool isMoved = false;
                            // Any CatID prefix already present is stripped first, so the prefix is
                            // replaced rather than stacked. For example, with OLDID in the CatID
                            // set and new CatID NEWID, "OLDID_Creak.wav" becomes
                            // "NEWID_Creak.wav".
                            sound.filename = catId + "_" + GetFileNameWithUCS(sound.filename);
                            // The directory part of sound.path is kept and the new filename is
                            // joined to it, so path and filename stay in step.
                            sound.path = Path.Combine(Path.GetDirectoryName(sound.path), sound.filename);
                            // The disk rename is attempted only when the old file exists.
                            // Otherwise the model keeps the new name and the pair is still
                            // recorded below.
                            if (File.Exists(oldFullPath))
                            {
                                try
                                {
                                    // The waveform cache lives in a "_wfCache" folder beside the
                                    // audio file and is named after the file's base name.
                                    string wfPath = Path.Combine(
                                        Path.GetDirectoryName(sound.GetFullPath()),
                                        "_wfCache");
                                    // The audio file is renamed before its waveform cache. If the
                                    // audio file cannot be renamed, the model goes back to the old
                                    // name; a cache failure is swallowed.
                                    File.Move(oldFullPath, sound.GetFullPath());
                                    isMoved = true;

                                    // Both bases drop the extension. For example, "Creak.wav" maps
                                    // to "Creak.wf" and "NEWID_Creak.wav" maps to
                                    // "NEWID_Creak.wf".
                                    string oldBase = Path.GetFileNameWithoutExtension(oldFullPath);
                                    string newBase = Path.GetFileNameWithoutExtension(sound.filename);

                                    string oldWfPath = Path.Combine(wfPath, oldBase + ".wf");
                                    string newWfPath = Path.Combine(wfPath, newBase + ".wf");
                                    // An existing cache at the target name is deleted first,
                                    // because File.Move without overwrite throws when the
                                    // destination exists.
                                    if (File.Exists(newWfPath)) File.Delete(newWfPath);

                                    if (File.Exists(oldWfPath))
                                        File.Move(oldWfPath, newWfPath);
                                }
                                catch
                                {
                                    // The model is reverted only if the audio move itself failed.
                                    // If the move succeeded and only the cache step threw, the new
                                    // names stay, matching the file on disk.
                                    if (!isMoved)
                                    {
                                        sound.filename = oldFilename;
                                        sound.path = oldPath;
                                    }
                                }
                            }

                            if (oldFullPath != sound.GetFullPath())
                                oldNewFiles.Add(oldFullPath, sound.GetFullPath());
                        }

                        try
                        {
                            // A database failure is logged and undoes that sound's count, but the
                            // metadata step below still runs for it.
                            await dbProvider.OnUpdateSound(sound.Model);
                          
                            // The details panel is refreshed only for a single-sound drop.
                            if (dndCount == 1)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    ResultsViewModel.Instance.FillDetailsPanel(sound);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            changedCount--;
                            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
                        }
                        
                        // Each non-empty field is written in its own ApplyMetadata call, and only
                        // if the file exists at its current path. When burning is off, the sound's
                        // is_edited is set to 1 instead.
                        if (metaDataOption.IsBurnIntoMetadataAlso)
                        {
                            try
                            {
                                if (category.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), sound.id.ToString(), "category", category);

                                if (subcat.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), sound.id.ToString(), "subcategory", subcat);

                                if (catshort.Length > 0 && File.Exists(sound.GetFullPath()))
                                    ApplyMetadata(sound.GetFullPath(), sound.id.ToString(), "short_id", catshort);
                            }
                            catch (Exception ex)
                            {
                                Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
                            }
                        }
                        else
                        {
                            sound.is_edited = 1;
                        }
                    }
                }
            }

            // Runs on the main thread after every sound: it applies the renames to the node tree,
            // shows the summary mark and hides the progress dialog. Hiding happens even when no
            // dialog was shown.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (oldNewFiles.Count > 0)
                    NodeTreeViewModel.Instance.Collections.RenameFiles(oldNewFiles);

                if (subcat.Length > 0)
                    Utils.SetMark(changedCount + " record" + sS + " added to '" + category + "/" + subcat + "'", true, false);
                else
                    Utils.SetMark(changedCount + " record" + sS + " added to '" + category + "'", true, false);

                HideProgressDialog();
            });
        });
    }

    /// <summary>
    /// Convenience overload that reads the four format switches from the saved UCS metadata
    /// options.
    /// </summary>
    public void ApplyMetadata(string file, string id, string field, string value)
    {
        MetadataUCSOption metaDataOption = elvezoOptions.Instance.MetadataUCSOption;
        ApplyMetadata(file, id, field, value, metaDataOption.IsID3Edit, metaDataOption.IsLISTEdit,
            metaDataOption.IsiXMLEdit, metaDataOption.IsBextEdit);
    }

    /// <summary>
    /// Stops playback, then refuses to write while a reversed or channel-extracted temp file is
    /// loaded. The path is passed through substPath, and its format decides which writers run. The
    /// writers run in order: LIST, ID3, iXML, bext, FLAC. A failed LIST, ID3 or iXML write returns
    /// at once, which skips the later writers and the final metadata refresh.
    /// </summary>
    public void ApplyMetadata(string file, string id, string field, string value, bool isID3Edit, bool isLISTEdit, bool isiXMLEdit, bool isBextEdit)
    {
        SoundPlayer.Instance.Pause();
        SoundPlayer.Instance.KillBASS();
        if (IsReversed || WaveformViewModel.Instance.IsExtracted)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                BeepPlayer.Play(elvezoOptions.Instance.PersonalizeOption.ErrorAlert);
                Utils.SetMark("Not Allowed with Temp Files:", true, false);
            });
            return;
        }

        var field_name = field;
        var field_value = value;
        var newfile = substPath(file);
        bool isWave = Utils.isWaveFile(newfile);
        bool isAiff = Utils.isAiffFile(newfile);
        bool isMp3 = Utils.isMP3File(newfile);
        // Sync-folder guard, used only when the field is an ID3 field and ID3 editing is on.
        // Because && binds tighter than ||, Dropbox and Google Drive paths are skipped only while
        // their process is running. A OneDrive path is skipped whenever ID3 editing applies.
        if (isID3Edit && ID3ChunkWriter.CheckFieldInList(field_name, isWave || isAiff))
        {
            if (newfile.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox") ||
                newfile.ToLower().Contains("google drive") && Utils.IsProcessRunnning("googledrivesync") ||
                newfile.ToLower().Contains("onedrive"))
                return;
        }

        //PUT THE TRACKEDIT BACK INTO ORIGINAL STATE...
        MyWaveForm holder = MyWaveForm.Instance;
        // Cancels any waveform build in progress. The MyWaveForm.Instance held just before is
        // assigned back afterwards.
        WaveformEngine.Instance.CancelBuildAsync = true;
        MyWaveForm.Instance = holder;

        // LIST chunks are written only to WAV files, and only for fields the LIST writer lists. id
        // must parse as a 64-bit integer or Convert.ToInt64 throws.
        if (isLISTEdit && isWave && LISTChunkWriter.CheckFieldInList(field_name))
        {
            LISTChunkWriter writer = new LISTChunkWriter();
            if (writer.Open(newfile))
            {
                writer.FillFromResults(Convert.ToInt64(id));
                if (!writer.Write()) return;
            }
        }

        // For WAV or AIFF, ID3 needs the ID3 switch, while MP3 files get ID3 regardless of the
        // switch. Either way the field must be in the ID3 field list for that container type.
        if ((((isID3Edit && (isWave || isAiff)) || isMp3) && ID3ChunkWriter.CheckFieldInList(field_name, isWave || isAiff)))
        {
            using (ID3ChunkWriter id3 = new ID3ChunkWriter(newfile))
            {
                id3.FillFromResults(Convert.ToInt64(id), ResultsViewModel.Instance.SoundTable.ToList());
                if (!id3.setNewValue(field_name, field_value, isWave || isAiff)) return;
            }
        }

        if (isiXMLEdit && (isWave || isAiff))
        {
            // A zero type means the field has no iXML mapping, so iXML writing is skipped. Any
            // other value is cast to iXMLParameterType.
            ulong iXMLType = iXMLTailWriter.GetiXMLParameterType(field_name);
            if (iXMLType != 0)
            {
                using (iXMLTailWriter ixml = new iXMLTailWriter(true))
                {
                    if (ixml.Open(newfile))
                    {
                        // The iXML block is filled from the results table only when no Steinberg
                        // section exists yet. The single parameter is then set, along with the
                        // matching album or company entry.
                        if (!ixml.iXMLSteinbergExists) ixml.FillFromResults(Convert.ToInt64(id));
                        ixml.SetiXMLParameter((iXMLParameterType)iXMLType, field_value);
                        ixml.SetiXMLSTMediaAlbumOrCompany((iXMLParameterType)iXMLType, field_value);
                        if (!ixml.Write()) return;
                    }
                }
            }
        }

        if (isBextEdit && (isWave || isAiff))
        {
            if (BextTransferWriter.CheckFieldInList(field_name))
            {
                // The bext writer is built with the shared isLocalCloud flag. Its Write result is
                // not checked, so a failure here does not stop the FLAC step.
                using (BextTransferWriter bext = new BextTransferWriter(isLocalCloud))
                {
                    if (bext.Open(newfile))
                    {
                        bext.FillFromResults(Convert.ToInt64(id));
                        bext.Write(false);
                    }
                }
            }
        }

        // FLAC Vorbis comments do not depend on any of the four switches; only the file type and
        // the field list decide.
        if (Utils.isFlacFile(newfile) && FLACVorbisCommentWriter.CheckFieldInList(field_name))
        {
            using (FLACVorbisCommentWriter vc = new FLACVorbisCommentWriter())
            {
                if (vc.Open(newfile))
                {
                    List<SoundViewModel> songs = ResultsViewModel.Instance.SoundTable.ToList();
                    vc.FillFromResults(Convert.ToInt64(id), songs);
                    vc.Write(null, null, false);
                }
            }
        }

        // The metadata chunk view is refreshed on the main thread only when the method reaches its
        // end.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            MetadataViewModel.Instance.DisplayMetaChunks();
        });
    }

    /// <summary>
    /// Removes a leading CatID only when the first underscore-separated token is in
    /// UCSTreeViewModel's CatID set. Empty tokens are dropped, so "ABC_Door__Slam.wav" becomes
    /// "Door_Slam.wav" when ABC is a CatID. A name that is only the CatID, or has no recognised
    /// prefix, is returned unchanged.
    /// </summary>
    private string GetFileNameWithUCS(string fileName)
    {
        string[] strCatID = fileName.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
        if (strCatID.Length == 0) { return fileName; }

        if (UCSTreeViewModel.Instance.CatIDSet.Contains(strCatID[0]))
        {
            if (strCatID.Length > 1) return string.Join("_", strCatID, 1, strCatID.Length - 1);
            else return fileName;
        }
        else return fileName;
    }

    /// <summary>
    /// Builds one TagModel per selected sound, with tagId continuing from the current tag count.
    /// Waveform, range and playback-mode state is attached in full only when exactly one sound is
    /// selected. Otherwise those fields take -1, zero, false or null defaults.
    /// </summary>
    public List<TagModel> GetSelectedTagModels()
    {
        List<TagModel> tagModels = new List<TagModel>();
        
        // Extracted channel numbers are copied only for a single selection; otherwise
        // extractedChannels stays null.
        int extractedChans = WaveformViewModel.Instance.extractedChans.Count;
        int[] extChanNum = null;
        bool isSingleSelected = this.isSingleSelected();

        if (isSingleSelected)
        {
            extChanNum = new int[extractedChans];
            for (int a = 0; a < extractedChans; a++)
            {
                extChanNum[a] = WaveformViewModel.Instance.extractedChans[a].nChannelNum;
            }
        }

        // The frame position is the number of entries in the first wave channel, or -1 when no
        // waveform is loaded. It is used for a single selection only.
        int cursorPos = -1;
        if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave[0].Count() > 0)
            cursorPos = MyWaveForm.Instance.Wave[0].Count();
        
        var tagId = TaglistViewModel.Instance.GetTagCount();
        
        foreach (var sound in ResultsViewModel.Instance.SelectedSounds)
        {
            string folder = "";
            string fileName = sound.filename;

            // On macOS, both folder and file name come from decrypting sound.path. Elsewhere, the
            // folder is decrypted from sound.folder and the name is sound.filename. Read-only
            // packs use the pack key and all other sounds use strUserID.
            if (Helper.Utils.IsMacOS())
            {
                if (sound.is_cloudpack == CloudPackType.READONLY_PACK)
                {
                    folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, "<READONLY_PACK_KEY>"));
                    fileName = Path.GetFileName(Encryption.Decrypt(sound.path, "<READONLY_PACK_KEY>"));
                }
                else
                {
                    folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, strUserID));
                    fileName = Path.GetFileName(Encryption.Decrypt(sound.path, strUserID));
                }
            }
            else
            {
                if (sound.is_cloudpack == CloudPackType.READONLY_PACK)
                    folder = Encryption.Decrypt(sound.folder, "<READONLY_PACK_KEY>");
                else
                    folder = Encryption.Decrypt(sound.folder, strUserID);
            }

            string fullPath = Path.Combine(folder, fileName);
            // If the combined path still tests as encrypted, the whole path is taken from
            // decrypting sound.path.
            if (Encryption.IsEncrypt(fullPath))
            {
                if (sound.is_cloudpack == CloudPackType.READONLY_PACK)
                    fullPath = Encryption.Decrypt(sound.path, "<READONLY_PACK_KEY>");
                else
                    fullPath = Encryption.Decrypt(sound.path, Instance.strUserID);
            }
            // For a single remote sound, this sets the shared isLocalCloud field. When a local
            // copy exists under appDataCloud, the folder and full path are redirected to that
            // copy.
            if (fullPath.ToLower().StartsWith("http") && isSingleSelected)
            {
                isLocalCloud = Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud, sound.filename));
                if (isLocalCloud)
                {
                    folder = appDataCloud;
                    fullPath = Path.Combine(appDataCloud, sound.filename);
                }
            }
            
            bool markerOn;
           
            if (!WaveformViewModel.Instance.mrkInYellowVisible && !WaveformViewModel.Instance.zoomed)
            {
                markerOn = Instance.IsReversedRegion ? true : false;
            }
            else
            {
                markerOn = true;
            }
            
            // Byte and second ranges stay at -1 for multi-selection.
            long xferStartRangeBytes = -1, xferEndRangeBytes = -1;
            
            double startSec = -1.0, endSec = -1.0;

            if (isSingleSelected)
            {
                // Empty start or end text in the info strip counts as 0 seconds.
                startSec = InfoStripViewModel.Instance.StartSec == ""
                    ? 0
                    : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                endSec = InfoStripViewModel.Instance.EndSec == ""
                    ? 0
                    : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                //XFER BYTES IN CASE REVERSE DATA
                if (Instance.IsReversedRegion)
                {
                    // A reversed region takes precedence over the yellow in/out range, which in
                    // turn takes precedence over the zoom window bytes.
                    xferStartRangeBytes = WaveformViewModel.Instance._zoomStartBytesForRev;
                    xferEndRangeBytes = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if (WaveformViewModel.Instance.mrkInYellowVisible)
                {
                    xferStartRangeBytes = WaveformViewModel.Instance._rangeStart;
                    xferEndRangeBytes = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    xferStartRangeBytes = WaveformViewModel.Instance._zoomStartBytes;
                    xferEndRangeBytes = WaveformViewModel.Instance._zoomEndBytes;
                }
            }

            // Built with the current TagModel property as the constructor argument, then set field
            // by field from the sound.
            TagModel newTagModel = new TagModel(TagModel);
            // These nullable sound fields are read with .Value, so each must have a value or an
            // InvalidOperationException is thrown.
            newTagModel.id = sound.id.Value;
            newTagModel.sFullPath = fullPath;
            newTagModel.sFilename = sound.filename;
            newTagModel.tagId = tagId;
            newTagModel.folder = folder;
            newTagModel.length = sound.length.Value;
            newTagModel.channels = (int)sound.channels.Value;
            newTagModel.description = sound.description;
            newTagModel.category = sound.category;
            newTagModel.subcategory = sound.subcategory;
            newTagModel.sample_rate = (int)sound.sample_rate.Value;
            newTagModel.bit_depth = (int)sound.bit_depth.Value;
            newTagModel.comments = sound.comments;
            newTagModel.sync_point = sound.sync_point.Value;
            newTagModel.pitch = SoundPlayer.Instance.Pitch;
            newTagModel.pitchFx = SoundPlayer.Instance.PitchFX;
            newTagModel.speed = SoundPlayer.Instance.Speed;
            newTagModel.isChecked = true;
            newTagModel.mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible;
            newTagModel.mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible;
            newTagModel.startSec = startSec;
            newTagModel.endSec = endSec;
            newTagModel.startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
            newTagModel.endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
            newTagModel.zoomStartBytes = xferStartRangeBytes;
            newTagModel.zoomEndBytes = xferEndRangeBytes;
            newTagModel.extractedChannels = extChanNum;
            newTagModel.extractedChanNum = 0;
            // Mix, reverse, split, extraction and solo state apply only to a single selection,
            // because it describes the one loaded waveform.
            newTagModel.isSummed2Mono = isSingleSelected ? IsSummed2Mono : false;
            newTagModel.isDMixMono = isSingleSelected ? IsDmixMono : false;
            newTagModel.isReversed = isSingleSelected ? IsReversed : false;
            newTagModel.isReversedRegion = isSingleSelected ? IsReversedRegion : false;
            newTagModel.isSplitFiles =isSingleSelected ? SoundPlayer.Instance._IsSplitFiles : false;
            newTagModel.isExtracted = isSingleSelected ? WaveformViewModel.Instance.IsExtracted : false;
            newTagModel.solo = isSingleSelected ? iSoloed : 0;

            // splitCount follows the player's split flag whatever the selection count, unlike
            // isSplitFiles above.
            newTagModel.splitCount = SoundPlayer.Instance._IsSplitFiles ? SoundPlayer.Instance.SplitCount : 0;
            newTagModel.isDMixStereo = isSingleSelected ? QAPViewModel.Instance.IsDmixStereo : false;
            newTagModel.isFalseModel = false;
          
            // For example, a TotalSampleCount of 48,000 gives totalBytes of 96,000.
            newTagModel.totalBytes = MyWaveForm.Instance.TotalSampleCount * 2; //XFER NEEDS THE EXACT BYTE COUNT
            newTagModel.frameCount = isSingleSelected ? cursorPos : 0;
            newTagModel.tempReversedFile = isSingleSelected && IsReversed ? strTempReversedFile : "";
            newTagModel.isZoomed = isSingleSelected ? WaveformViewModel.Instance._zoomed : false;

            // With a tag count of 5 and three selected sounds, the snapshots get tagId 5, 6 and 7.
            tagId += 1;
            tagModels.Add(newTagModel);
        }
        return tagModels;
    }
    #endregion

    #region NodeTree Site
    #endregion

    #region Methods For Import\Rescan

    /// <summary>
    /// Clears the shared import view model and hooks its CloseAction to hide the import view. DnD
    /// paths are loaded only when some were passed. A NAS source turns off hard-drive IDs in favour
    /// of drive letters; any other source turns hard-drive IDs on.
    /// </summary>
    internal void ShowImportWindow(string[]? paths = null, ImportItem? importItem = null, bool isNASDrive = false)
    {
        soundPlayer.Pause();
        ImportWindowViewModel importWindowViewModel = ImportWindowViewModel.Instance;
        importWindowViewModel.Clear();
        importWindowViewModel.CloseAction += () =>
        {
            IsVisibleImportView = false;
        };
        if (paths != null && paths.Length > 0)
        {
            importWindowViewModel.FromDnD(paths, importItem);
        }

        if (isNASDrive)
        {
            importWindowViewModel.IsEnabledHardDriveIds = false;
            importWindowViewModel.IsUseDriveLetters = true;
        }
        else
            importWindowViewModel.IsEnabledHardDriveIds = true;

        IsVisibleImportView = true;
    }

    #endregion
        
    /// <summary>
    /// Copies the pitch slider, loop, continue, shuffle, downmix and mash settings into the
    /// ForRecall fields and sets isTagViewOpened to true.
    /// </summary>
    public void SavePitch_QAPState()
    {
        isPitchSliderModeForRecall = PitchSliderViewModel.Instance.IsPitchSliderMode;
        sliderPitchForRecall = PitchSliderViewModel.Instance.sliderPitch;
        loopPlaybackOpacityForRecall = InfoStripViewModel.Instance.LoopPlaybackOpacity;
        isContinueEnabledForRecall = InfoStripViewModel.Instance.IsContinueEnabled;
        isShuffleEnabledForRecall = InfoStripViewModel.Instance.IsShuffleEnabled;
        isDmixMonoForRecall = QAPViewModel.Instance.IsDmixMono;
        isDmixStereoForRecall = QAPViewModel.Instance.IsDmixStereo;
        isMashedForRecall = QAPViewModel.Instance.IsMashed;
        isTagViewOpened = true;
    }
}
