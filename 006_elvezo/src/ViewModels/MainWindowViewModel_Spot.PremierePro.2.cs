/*
 * Spots or transfers queued audio files into Adobe Premiere Pro through a local HTTP panel, and
 * polls the configured target apps on a timer. SpotPPro and XferPPro drain parallel queues (paths,
 * descriptions, comments and, for spotting, tag models, sync offsets, channels and sample rates)
 * and send each file as header-only POST commands through sendCmdToPPro. Replies are parsed with
 * readJsonFromString, and the panel version read from the installed CEP manifest decides whether
 * text fields are Base64-wrapped. StartSessionTimers runs one session poll at once, then repeats
 * it every 7 seconds under _lockObject. StopSessionTimers takes the same lock, tears the timer
 * down and restores the previous transfer path.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Helper.Enums;
using elvezo.Helper.Extensions;
using elvezo.Helper.Models;
using elvezo.Model;
using elvezo.Model.DataLink;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Xml;
using Un4seen.Bass;
using DesignSongModel = elvezo.Model.DesignData.DesignSongModel;
using static Avalonia.Animation.Animatable;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Maps a selector to an entry of GeneralDataService.TargetApps: -1 gives entry 0, 0 the
    /// primary DAW index, 1 the secondary index. Any other value gives the primary unless its index
    /// is 0, then the secondary. Example: with IdxPrimaryDAW 0 and IdxSecondaryDAW 3,
    /// GetTargetApp(2) returns TargetApps[3].
    /// </summary>
    public TargetAppModel GetTargetApp( Int32 dawIdx = 0 )
    {
        if (dawIdx == -1)
        {
            return GeneralDataService.TargetApps[0];
        }

        if (dawIdx == 0)
        {
            int idx = elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW;
            return GeneralDataService.TargetApps[idx];
        }
        else if (dawIdx == 1)
        {
            int idx = elvezoOptions.Instance.TargetAppsOption.IdxSecondaryDAW;
            return GeneralDataService.TargetApps[idx];
        }

        Int32 Idx = elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW;
        if (Idx == 0) Idx = elvezoOptions.Instance.TargetAppsOption.IdxSecondaryDAW;
        return GeneralDataService.TargetApps[Idx];
    }

    /// <summary>
    /// Spots every queued file into Premiere: import, set metadata (with in/out points for
    /// regions), then place it on the timeline. Returns true when the last iteration reached its
    /// final command, false on an empty queue, on a panel failure inside the metadata or placement
    /// steps, or on any exception.
    /// </summary>
    private bool SpotPPro()
    {
        // Kept outside the try so the finally block can free a stream left open by a break or
        // exception.
        Int32 hStream = 0;
        try
        {
            TargetAppsOption tgtAppsOption = elvezoOptions.Instance.TargetAppsOption;

            bool bResult = false;

            // With handles on, the target track query is skipped and track_num stays 0.
            bool is_spot_with_handles = tgtAppsOption.IsSpotWithHandles;
            Int32 track_num = 0;
            string response = "";
            if (!is_spot_with_handles)
            {
                //Get Target track
                WebHeaderCollection headers = new WebHeaderCollection { { "gettargettrack", "0" } };
                // sendCmdToPPro returns "html" on any exception, so checking for "html" also
                // catches timeouts and refused connections.
                response = sendCmdToPPro(headers);

                if (response.Contains("Unable to connect") || response.Contains("html"))
                {
                    IsSpotting = false;
                    Utils.ShowInfoMessageWithAction(LogEventType.Error,
                        "Adobe Premiere Error:", "The elvezo PPro Panel is not opened or installed.\r\nInstall it from the Adobe Exchange and open it from the /Window/Extensions menu item inside Premiere.",
                                                                        "Go to the Adobe Exchange Site", action: () => installPPro());
                }

                // A reply that is not valid JSON yields an empty dictionary, which sends track_num
                // to 0.
                var responseJSONDictionary = readJsonFromString(response);
                if (responseJSONDictionary.Count > 0)
                {
                    string sTrackNum = "";
                    if (responseJSONDictionary.TryGetValue("tracknum", out sTrackNum))
                    {
                        // A non-numeric "tracknum" value also falls back to track 0.
                        bool exist = Int32.TryParse(sTrackNum, out track_num);
                        if (!exist) track_num = 0;
                    }
                }
                else
                {
                    track_num = 0;
                }
            }

            // Read before the loop, so it counts the whole batch and selects between per-track and
            // in-line placement for every file.
            Int32 numSpots = filesToSpot.Count();
            Int32 numFiles = filesToSpot.Count();
            // Running timeline position in seconds for in-line placement, advanced after each
            // file.
            double dCurPos = 0.0f;

            // Seven queues are dequeued in lockstep, so they must be filled in the same order with
            // equal counts. A break leaves the rest of the entries queued.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel tm = filesToReferenceForSpot.Dequeue();
                String filepath = filesToSpot.Dequeue();
                String description = descriptionsToSpot.Dequeue();
                String comments = commentsToSpot.Dequeue();
                // Line breaks are flattened so the description fits in one HTTP header value.
                description = description.Replace('\n', ' ');
                description = description.Replace('\r', ' ');
                // Backslashes become forward slashes before both copies are taken, so Bass and the
                // panel each get a forward-slash path.
                filepath = filepath.Replace('\\', '/');
                String bass_file_path = filepath;
                // Quotes are escaped only in the header copy. bass_file_path keeps the unescaped
                // path that Bass needs to open the file.
                filepath = filepath.Replace("'", "\\'");
                filepath = filepath.Replace("\"", "\\\"");
                String bm_file_path = filepath;

                // Import File
                string sVer = ReadPProExtensionVerion();
                // When the panel version check fails, the path, description and comments are sent
                // Base64-encoded behind a "base644" prefix, so line breaks, quotes or non-ASCII
                // text survive in HTTP headers. bm_file_path only affects the import header. The
                // unescaped path is the one opened with Bass below.
                if (!ComparePProExtensionVersion(sVer))
                {
                    string szBase64Path = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(filepath));
                    bm_file_path = "base644" + System.Uri.EscapeDataString(szBase64Path);

                    string szDescBase64Path = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(description));
                    description = "base644" + szDescBase64Path;
                    if (comments is not null)
                    {
                        string CommentsBase64Path = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(comments));
                        comments = "base644" + CommentsBase64Path;
                    }
                }

                // The path travels as the "filename" header value, and the command is selected by
                // the header name "importfiles".
                WebHeaderCollection import_file_headers = new WebHeaderCollection { { "importfiles", "0" }, { "filename", bm_file_path } };
                response = sendCmdToPPro(import_file_headers);
                // An import failure stops the batch without showing a message.
                if (response.Contains("Unable to connect") || response.Contains("html"))
                {
                    IsSpotting = false;
                    break;
                }

                // These three queues are dequeued only after a successful import, so a break at
                // the import step leaves them one entry ahead of the others.
                var sample_offs = syncPointToSpot.Dequeue();
                var file_channels = channelsToSpot.Dequeue();
                var file_sample_rate = (int)sampleRateToSpot.Dequeue();

                // A decode-only stream is opened just to measure lengths. It is freed at the end
                // of each iteration, or when the method leaves early.
                hStream = Bass.BASS_StreamCreateFile(bass_file_path,
                                                            0,
                                                            0,
                                                            BASSFlag.BASS_STREAM_DECODE);
                // Full file length in seconds. It caps the handle range and advances dCurPos for
                // non-reference spots.
                var audioLen = Bass.BASS_ChannelBytes2Seconds(hStream, Bass.BASS_ChannelGetLength(hStream, BASSMode.BASS_POS_BYTE));
                var syncLen = Bass.BASS_ChannelBytes2Seconds(hStream, (long)((int)sample_offs * file_channels * 2));
                syncLen *= -1;

                // The tag's zoom byte offsets are converted with this stream's own format, giving
                // the region start and end in file seconds.
                var readStSeconds = Bass.BASS_ChannelBytes2Seconds(hStream, tm.zoomStartBytes);
                var readEdSeconds = Bass.BASS_ChannelBytes2Seconds(hStream, tm.zoomEndBytes);
                var readLenSeconds = readEdSeconds - readStSeconds;

                // Refernce the file in output
                if (isForceRef && tm.IsRegion())
                {
                    // Reference mode sends the region as plain file times, with no pitch, file
                    // ratio or channel scaling.
                    Utils.DeepLogWrite("SpotPPro: Spot Ref.");

                    //Reference Region
                    TimeSpan timeStart = TimeSpan.FromSeconds(readStSeconds);
                    // Here the last field is milliseconds padded to five digits. Example: 1.25 s
                    // gives "00:00:01:00250".
                    TimeSpan timeEnd = TimeSpan.FromSeconds(readEdSeconds);
                    // Empty or null comments are still added under the "comments" header, and null
                    // values are left to WebHeaderCollection to handle.
                    WebHeaderCollection setmetadata_headers = new WebHeaderCollection
                        {
                        { "setmetadata", "0" },
                        {
                            "description", description
                        },
                        {
                            "audioin", string.Format("{0}:{1:D5}", timeStart.ToString(@"hh\:mm\:ss"), timeStart.Milliseconds)
                        },
                        {
                            "audioout", string.Format("{0}:{1:D5}", timeEnd.ToString(@"hh\:mm\:ss"), timeEnd.Milliseconds)
                        },
                        {
                            "comments", comments
                        }
                    };
                    response = sendCmdToPPro(setmetadata_headers);
                    if (response.Contains("Unable to connect") || response.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.");
                        bResult = false;
                        break;
                    }
                }
                else if (is_spot_with_handles && tgtAppsOption.IdxSpotWithHandles == 0 && tm.IsRegion())
                {
                    // Add handle on the left and cut to region
                    // Transfer in Y mode, the message is sent in ms.
                    // The comparison with length is done in seconds.
                    // To handle roundoff error due to sample resolution in seconds
                    // Convert into sample and back into ms

                    double ratio = FileRatio(tm);
                    // FileRatio and PitchRatio are applied to start, end and length before any
                    // channel adjustment.
                    readStSeconds = PitchRatio(readStSeconds, tm) * ratio;
                    readEdSeconds = PitchRatio(readEdSeconds, tm) * ratio; ;
                    readLenSeconds = PitchRatio(readLenSeconds, tm) * ratio; ;

                    // Rounding to five decimals before building the TimeSpans keeps values such as
                    // 0.9999999 from losing a millisecond.
                    readStSeconds = Math.Round(readStSeconds, 5);
                    readEdSeconds = Math.Round(readEdSeconds, 5);

                    // The sample rate that the millisecond field is converted to below.
                    Int32 dst_sample_rate = GetTransferSampleRate(tm.sample_rate);


                    // For a stereo downmix the times are scaled by 2 / channels. Example: 6
                    // channels at 12 s gives 12 / 6 * 2 = 4 s.
                    if (tm.isDMixStereo && tm.channels != 0)
                    {
                        readStSeconds = readStSeconds / tm.channels * 2;
                        readEdSeconds = readEdSeconds / tm.channels * 2;
                    }
                    else if ((tm.isDMixMono || iSoloed != 0) && tm.channels != 0)
                    {
                        // Mono downmix, or a soloed channel, divides by the channel count.
                        // Example: 4 channels at 8 s gives 2 s.
                        readStSeconds = readStSeconds / tm.channels;
                        readEdSeconds = readEdSeconds / tm.channels;
                    }
                    else
                    {
                        // Split files without a solo multiply by SplitCount, so 3 s with
                        // SplitCount 2 becomes 6 s.
                        if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            readStSeconds = readStSeconds * soundPlayer.SplitCount;
                            readEdSeconds = readEdSeconds * soundPlayer.SplitCount;
                        }
                    }

                    TimeSpan timeStart = TimeSpan.FromSeconds(readStSeconds);
                    TimeSpan timeEnd = TimeSpan.FromSeconds(readEdSeconds);
                    // Example: 250 ms at a 48000 Hz transfer rate gives 250 * 48000 / 1000 =
                    // 12000, sent as "00:00:01:12000" for 1.25 s. The multiply fits in Int32 even
                    // for 999 ms at 192000 Hz.
                    Int32 iMsS = timeStart.Milliseconds * dst_sample_rate / 1000;
                    Int32 iMsE = timeEnd.Milliseconds * dst_sample_rate / 1000;
                    WebHeaderCollection setmetadata_headers = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        {
                            "description", description
                        },
                        {
                            "audioin", string.Format("{0}:{1:D5}", timeStart.ToString(@"hh\:mm\:ss"), iMsS)
                        },
                        {
                            "audioout", string.Format("{0}:{1:D5}", timeEnd.ToString(@"hh\:mm\:ss"), iMsE)
                        },
                        {
                            "comments", comments
                        }
                    };
                    // Any failure here sets bResult false and ends the batch, and the finally
                    // block frees the stream.
                    response = sendCmdToPPro(setmetadata_headers);
                    if (response.Contains("Unable to connect") || response.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.");
                        bResult = false;
                        break;
                    }
                }
                else if (is_spot_with_handles && tgtAppsOption.IdxSpotWithHandles != 0 && tm.IsRegion())
                {
                    // Will add handles on both side

                    double newOffs = PitchRatio(GetHandleSeconds(), tm);
                    // Both-sides mode starts the clip at the handle length and then tries to fit
                    // the region and handles inside the file.
                    double ratio = FileRatio(tm);
                    // The handle is rounded to hundredths of a second after PitchRatio.
                    double handle_seconds = Math.Round(newOffs, 2);

                    // The start is first set to the handle length and is replaced below when the
                    // region starts earlier than that.
                    readStSeconds = handle_seconds;
                    readLenSeconds = PitchRatio(readLenSeconds, tm) * ratio;
                    // Original region bounds, recomputed from the zoom bytes with the ratio
                    // applied before PitchRatio, then given the same channel scaling as the
                    // length.
                    double rdStOrg = PitchRatio(Bass.BASS_ChannelBytes2Seconds(hStream, tm.zoomStartBytes) * ratio, tm);
                    double rdEdOrg = PitchRatio(Bass.BASS_ChannelBytes2Seconds(hStream, tm.zoomEndBytes) * ratio, tm);

                    // The stereo downmix branch scales only the length. rdStOrg and rdEdOrg keep
                    // their unscaled values.
                    if (tm.isDMixStereo && tm.channels != 0)
                    {
                        readLenSeconds = readLenSeconds / tm.channels * 2;
                    }
                    else if (tm.isDMixMono || iSoloed != 0)
                    {
                        rdStOrg = rdStOrg / tm.channels;
                        rdEdOrg = rdEdOrg / tm.channels;
                        readLenSeconds = readLenSeconds / tm.channels;
                    }
                    else
                    {
                        if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            rdStOrg = rdStOrg * soundPlayer.SplitCount;
                            rdEdOrg = rdEdOrg * soundPlayer.SplitCount;
                            readLenSeconds = readLenSeconds * soundPlayer.SplitCount;
                        }
                    }

                    // A zero or negative handle starts the clip at the file start.
                    if (readStSeconds <= 0)
                    {
                        readStSeconds = 0;
                    }
                    // Example: handle 2.0 s, region 1.5 to 4.0 s gives start 1.5 s and length 2.5
                    // s.
                    if (rdStOrg < readStSeconds)
                    {
                        // if available, use reference in and length
                        readStSeconds = rdStOrg;
                        readLenSeconds = rdEdOrg - rdStOrg;
                    }
                    // Example: start 2.0 s, length 3.0 s, audioLen 4.0 s gives length 2.0 s, so
                    // the end is 4.0 s.
                    if (readStSeconds + readLenSeconds > audioLen)
                    {
                        // out of wave lenth
                        // Note that audio handle is limited to end of file
                        readLenSeconds = audioLen - readStSeconds;
                    }

                    // The end is rebuilt from start plus the clamped length, so it never passes
                    // audioLen unless the start already does.
                    readEdSeconds = readStSeconds + readLenSeconds;

                    // Same five-decimal rounding and sample conversion as the left-handle branch.
                    readStSeconds = Math.Round(readStSeconds, 5);
                    readEdSeconds = Math.Round(readEdSeconds, 5);

                    Int32 dst_sample_rate = GetTransferSampleRate(tm.sample_rate);

                    TimeSpan timeStart = TimeSpan.FromSeconds(readStSeconds);
                    TimeSpan timeEnd = TimeSpan.FromSeconds(readEdSeconds);
                    Int32 iMsS = timeStart.Milliseconds * dst_sample_rate / 1000;
                    Int32 iMsE = timeEnd.Milliseconds * dst_sample_rate / 1000;
                    WebHeaderCollection setmetadata_headers = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        {
                            "description", description },
                        {
                            "audioin", string.Format("{0}:{1:D5}", timeStart.ToString(@"hh\:mm\:ss"), iMsS)
                        },
                        {
                            "audioout", string.Format("{0}:{1:D5}", timeEnd.ToString(@"hh\:mm\:ss"), iMsE)
                        },
                        {
                            "comments", comments
                        }
                    };
                    response = sendCmdToPPro(setmetadata_headers);
                    if (response.Contains("Unable to connect") || response.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.");
                        bResult = false;
                        break;
                    }
                }
                else
                {
                    // Whole files, or handle mode without a region, get only description and
                    // comments, with no in/out points.
                    WebHeaderCollection setmetadata_headers = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        {
                            "description", description
                        },
                        {
                            "comments", comments
                        }
                    };
                    response = sendCmdToPPro(setmetadata_headers);
                    if (response.Contains("Unable to connect") || response.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.");
                        bResult = false;
                        break;
                    }
                }

                // Placement step: the header chosen here decides how Premiere lays the file out.
                WebHeaderCollection headers = null;
                // Keep Meta
                if (numFiles > 1 && !tgtAppsOption.IsSpotMultipleFilesInLine)
                {
                    // Each file goes to its own track, counting up from the target track read at
                    // the start. Example: a target of 2 gives tracks 2, 3, 4 for three files.
                    headers = new WebHeaderCollection { { "spotmultifiles", "0" } , { "tracknum", track_num.ToString() } };
                    track_num++;
                }
                else
                {
                    // InvariantCulture keeps a '.' decimal separator whatever the user's locale.
                    // Example: a first file of 3.5 s puts the second at "3.5".
                    headers = new WebHeaderCollection { { "spotfiles", dCurPos.ToString(System.Globalization.CultureInfo.InvariantCulture) } };
                    // Reference spots advance by the region length from readLenSeconds, all others
                    // by the full file length.
                    if (isForceRef && tm.IsRegion())
                    {
                        dCurPos += readLenSeconds;
                    }
                    else
                    {
                        dCurPos += audioLen;
                    }
                }

                response = sendCmdToPPro(headers);
                if (response.Contains("Unable to connect") || response.Contains("html"))
                {
                    Utils.SetMark("PPro Panel NOT Open.");
                    bResult = false;
                    break;
                }
                numSpots--;
                // bResult follows the latest file that reached this point.
                bResult = true;
                // The stream is freed and zeroed here so the finally block does not free it a
                // second time.
                if (hStream != 0)
                {
                    Bass.BASS_StreamFree(hStream);
                    hStream = 0;
                }
            }

            return bResult;
        }
        catch
        {
            // Any exception, including a FormatException from the version check, ends spotting
            // with false and no message.
            return false;
        }
        finally
        {
            // Frees a stream left open when the loop broke out or threw.
            if (hStream != 0)
            {
                Bass.BASS_StreamFree(hStream);
            }
        }
    }

    /// <summary>
    /// Imports each queued file and sets its description and comments, without placing it on the
    /// timeline. It sends no in/out points and never Base64-wraps the fields.
    /// </summary>
    private void XferPPro()
    {
        // Premiere is brought to the front before the first command is sent.
        BringToForeground();

        Int32 numSpots = filesToSpot.Count();

        while (filesToSpot.Count > 0)
        {
            String filepath = filesToSpot.Dequeue();
            String description = descriptionsToSpot.Dequeue();
            String comments = commentsToSpot.Dequeue();
            description = description.Replace('\n', ' ');
            description = description.Replace('\r', ' ');
            filepath = filepath.Replace('\\', '/');
            filepath = filepath.Replace("'", "\\'");
            filepath = filepath.Replace("\"", "\\\"");

            // Import File
            WebHeaderCollection import_file_headers = new WebHeaderCollection { { "importfiles", "0" }, { "filename", filepath } };
            string response = sendCmdToPPro(import_file_headers);
            if (response.Contains("Unable to connect") || response.Contains("html"))
            {
                // Unlike SpotPPro, an import failure here warns the user and ends the whole
                // transfer.
                Utils.ShowInfoMessage(LogEventType.Warning,
                    "Adobe Premiere Extension Error:",
                    "The elvezo PPro Panel is not opened or installed.\r\nInstall it from the Adobe Exchange and open it from the /Window/Extensions menu item inside Premiere.");
                return;
            }

            // Keep Meta
            WebHeaderCollection setmetadata_headers = new WebHeaderCollection
            {
                { "setmetadata", "0" },
                { "description", description },
                { "comments", comments }
            };
            // A metadata failure returns silently and leaves the remaining files queued.
            response = sendCmdToPPro(setmetadata_headers);
            if (response.Contains("Unable to connect") || response.Contains("html"))
            {
                return;
            }
            numSpots--;
        }
    }

    /// <summary>
    /// Sends one command as a header-only POST with an empty form body to the local panel port and
    /// returns the reply body. Any exception, including the 2.5 s timeout, yields "html", which
    /// every caller treats as failure.
    /// </summary>
    private string sendCmdToPPro(WebHeaderCollection headers)
    {
        string szResult = "";
        try {
            // A new client is created and disposed on each call, so no headers carry over between
            // commands.
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromMilliseconds(2500);

            string body = "";
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

            // Set headers
            foreach (var key in headers)
            {
                try
                {
                    // Headers that HttpClient rejects are dropped silently, and the request is
                    // still sent without them.
                    client.DefaultRequestHeaders.Add((string)key, headers[(string)key]);
                }
                catch { } // skip invalid
            }

            // Send request
            var res = client.PostAsync("http://127.0.0.1:8007/", content).Result;

            // The body is returned whatever the status code. The code is only printed to the
            // console.
            szResult = res.Content.ReadAsStringAsync().Result;
            Console.WriteLine(res.StatusCode);
        } catch
        {
            szResult = "html";
        }

        return szResult;
    }
    /// <summary>
    /// Flattens JSON into name/value strings: each non-null scalar is paired with the most recent
    /// property name, so nested objects lose their nesting. Example: {"tracknum":3} gives tracknum
    /// = "3".
    /// </summary>
    Dictionary<string, string> readJsonFromString( string json )
    {
        Dictionary<string, string> returnValue = new Dictionary<string, string >();
        try {
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            string context = "";
            string data = "";
            while (reader.Read())
            {
                // Null values and structural tokens such as StartObject carry no Value and are
                // skipped.
                if (reader.Value != null)
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        context = reader.Value.ToString();
                    }
                    else
                    {
                        data = reader.Value.ToString();
                        // A repeated name makes Add throw. The catch then returns the pairs read
                        // before the repeat, as it does for malformed JSON.
                        returnValue.Add(context, data);
                    }
                }
            }
            reader.Close();
        }
        catch (Exception) {
        }
        return returnValue;
    }

    /// <summary>
    /// Returns the ExtensionBundleVersion attribute of the installed panel's manifest, cached in
    /// sPProExtensionVersion. Only a non-empty result is cached, so a missing panel is checked
    /// again on each call.
    /// </summary>
    private string ReadPProExtensionVerion()
    {
        if (sPProExtensionVersion != string.Empty)
        {
            return sPProExtensionVersion;
        }
        if (!ExistPProExtensionVersion())
        {
            return "";
        }

        // The 32-bit Program Files folder hosts the shared Adobe CEP extensions directory.
        string? programFilesX86Path = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
        var extensionPath = System.IO.Path.Combine(programFilesX86Path, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
        var manifestPath = System.IO.Path.Combine(extensionPath, "CSXS", "manifest.xml");
        var htmlPath = System.IO.Path.Combine(extensionPath, "index.html");
        if (System.IO.Directory.Exists(extensionPath) && System.IO.File.Exists(manifestPath) && System.IO.File.Exists(htmlPath))
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(manifestPath);

            // Only the first ExtensionManifest element is read.
            XmlNodeList TopNodeList = doc.GetElementsByTagName("ExtensionManifest");
            if (TopNodeList != null && TopNodeList.Count > 0)
            {
                XmlNode TopNode = TopNodeList[0];
                XmlAttribute curVersion = TopNode.Attributes["ExtensionBundleVersion"];

                sPProExtensionVersion = curVersion.Value;
                return curVersion.Value;
            }
        }
        return "";
    }

    /// <summary>
    /// Joins the first two dot-separated parts into one integer and requires at least 2021.
    /// Example: "20.21.0" gives 2021, true. "2021.0.1" gives 20210, true. "1.2.3" gives 12, false.
    /// Fewer than three parts returns false, and a non-numeric part throws FormatException.
    /// </summary>
    private bool ComparePProExtensionVersion(string version)
    {
        string[] AllVersion = version.Split('.'); ;
        if (AllVersion.Length >=3)
        {
            int iNumVersion = Convert.ToInt32( AllVersion[0] + AllVersion[1]);
            if (iNumVersion >= 2021)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The panel counts as installed only when its folder, CSXS/manifest.xml and index.html all
    /// exist.
    /// </summary>
    bool ExistPProExtensionVersion()
    {
        string? programFilesX86Path = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
        var extensionPath = System.IO.Path.Combine(programFilesX86Path, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
        var manifestPath = System.IO.Path.Combine(extensionPath, "CSXS", "manifest.xml");
        var htmlPath = System.IO.Path.Combine(extensionPath, "index.html");
        if (System.IO.Directory.Exists(extensionPath) && System.IO.File.Exists(manifestPath) && System.IO.File.Exists(htmlPath))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens the Adobe plugin page to allow installing or upgrading the PPro panel extension
    /// </summary>
    private async void installPPro()
    {
        try
        {
            string plugin_url = "https://exchange.adobe.com/creativecloud.details.102974.html";

            // Without the panel, the user is told to restart Premiere, then the Exchange page
            // opens in the default browser through the shell.
            if (!ExistPProExtensionVersion())
            {
                Utils.ShowMessage(LogEventType.Warning,
                    "We will now install the PPro Extension",
                    "Restart Adobe Premiere once this is complete and you’ll see the elvezo Panel appear in the menu 'Window/Extensions' inside PPro", null);
                Process.Start(new ProcessStartInfo
                {
                    FileName = plugin_url,
                    UseShellExecute = true
                });
            }
            else
            {
                string curVersion = ReadPProExtensionVerion();
                // With the panel present, the page opens only when the user picks the primary
                // button.
                ContentDialogResult result = await Utils.ShowQuestion($"\r\nThe PPro Panel (Version {curVersion}) is currently installed on your system.", "Do you want go to the Adobe Exchange to see if a newer version is available?");
                if (result == ContentDialogResult.Primary)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = plugin_url,
                        UseShellExecute = true
                    });
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Method called when last transfer target app is not running
    /// Which happens when app auto transfer is ON
    /// But maybe the transfer path has not been updated to reflect that
    /// We can update path if path has been the opposite path
    /// if this path has been never used when target app was running, then the path is set to default path
    /// This is done only once when target app switch from being running to not being running
    /// so that previous path is restored but user can change the path afterward
    /// This mechanism also works if only one app is running with auto transfer ON
    /// </summary>
    /// <returns>true if a path has been changed</returns>
    private bool CheckTransferPathWhenNoRunningDAW()
    {
        // path is not one of the apps paths, test if should be changed to default
        if (!elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath))
        {
            // since we switch to previous path because no target apps are running 
            // this path never becomes prev. So we update it if it was the default path or the last app path
            if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.PrevTransferPath))
            {
                // A managed previous path is restored as the current transfer path.
                elvezoOptions.Instance.InfoStripOption.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;
            }
            else
            {
                // if current path was not the already non running apps previous path, set it to default path
                // this will update prev path on next call
                elvezoOptions.Instance.InfoStripOption.TransferPath = Utils.GetTransferPathFolder();
                // Both paths are reset together, so the next call finds the default path as the
                // previous one.
                elvezoOptions.Instance.InfoStripOption.PrevTransferPath = Utils.GetTransferPathFolder();
            }

            // Reports a change so the caller can react to the new TransferPath.
            return true;
        }
        else
        {
            // the path is managed by auto transfer
            // in that case (none app is running) let prev path be the same as transfer
            // since then it will become prev if app starts before auto transfer go into effect 
            // Note that prev becomes updated on the fly before entering this case, after or while waiting for project to be known
            if (!elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.PrevTransferPath))
            {
                // A managed current path is copied into PrevTransferPath only when the previous
                // one is not already managed.
                elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
            }
        }

        return false;
    }


    /// <summary>
    /// Polls the active target app once on the calling thread, then creates a repeating 7 s timer
    /// whose ticks repeat the same checks under _lockObject. Calling it again replaces any existing
    /// timer.
    /// </summary>
    public void StartSessionTimers()
    {

        Utils.DeepLogWrite("StartSessionTimers:");

        TargetAppModel app = GetTargetApp(0);
        TargetAppModel app2 = GetTargetApp(1);

        // Early return if both target apps are set to "none" - no need to start timer
        if (app.sTargetAppProc == "none" && app2.sTargetAppProc == "none")
        {
            Utils.DeepLogWrite("StartSessionTimers: Both target apps are set to 'none', not starting timer");
            TargetAppsOptionViewModel.Instance!.CurrentProjectName = "(none)";
            TargetAppsOptionViewModel.Instance!.CurrentProjectPath = null;
            return;
        }

        // With -1 no app is running, and GetTargetApp(-1) below falls back to TargetApps[0]. The
        // dispatch then runs only if that entry's process name matches a branch.
        Int32 idx = CheckTargetAppRunning( false );
        if (idx == -1)
        {
            // No target apps are running - prepare for waiting state
            // Set project to "(none)" and null path so transfer path row hides
            TargetAppsOptionViewModel.Instance!.CurrentProjectName = "(none)";
            TargetAppsOptionViewModel.Instance!.CurrentProjectPath = null;
        }

        app = GetTargetApp(idx);
        Utils.DeepLogWrite("StartSessionTimers: app: " + app.sTargetAppProc);

        // Only paths listed in PathsStores are saved as the previous transfer path.
        if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath))
        {
            elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
        }

        // Names are lowercased and then matched exactly for reaper, premiere and protools, by
        // prefix for nuendo and cubase, and by substring for resolve.
        if (app.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
        {
            ReaperSessionProc(null, null);
        }
        else if (app.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
        {
            PProSessionProc(null, null);
        }
        else if (app.sTargetAppProc.ToLower().StartsWith("nuendo") || app.sTargetAppProc.ToLower().StartsWith("cubase"))
        {
            OnNuendoTimedEvent();
        } else if (app.sTargetAppProc.ToLower().CompareTo("protools") == 0) {
            ProToolsSessionProc(null, null);
            Utils.DeepLogWrite("StartSessionTimers: ProToolsSessionProc()");
        } else if (app.sTargetAppProc.ToLower().Contains("resolve") ) {
            ResolveSessionProc( null, null );
            Utils.DeepLogWrite("StartSessionTimers: ResolveSessionProc()");
        }
        // Clean up any existing timer before creating a new one
        if (_sessionTimer != null)
        {
            Utils.DeepLogWrite("StartSessionTimers: Stopping existing timer before creating new one");
            _sessionTimer.Stop();
            _sessionTimer.Dispose();
            _sessionTimer = null;
        }

        _sessionTimer = new System.Timers.Timer();
        _sessionTimer.Interval = 7000;
        _sessionTimer.AutoReset = true;
        // Elapsed runs on a thread-pool thread, so UI properties are changed through the
        // main-thread scheduler. The handler reassigns the app, app2 and idx locals captured from
        // StartSessionTimers.
        _sessionTimer.Elapsed += (s, e) =>
        {
            // The lock serialises ticks with StopSessionTimers. Monitor locks are re-entrant, so
            // StopSessionTimers can take the lock again from inside this handler.
            lock (_lockObject)
            {
                app = GetTargetApp(0);
                app2 = GetTargetApp(1);

                // Early stop if both target apps are set to "none"
                if (app.sTargetAppProc == "none" && app2.sTargetAppProc == "none")
                {
                    Utils.DeepLogWrite("Session timer: Both target apps are 'none', stopping timer");
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance!.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance!.CurrentProjectPath = null;
                    });
                    // Call StopSessionTimers with isClosing=false to properly clean state
                    StopSessionTimers(false);
                    return;
                }

                idx = CheckTargetAppRunning( false );
                if (idx == -1)
                {
                    // No target apps are running - prepare for waiting state
                    // Restore previous transfer path and set project to "(none)" with null path
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance!.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance!.CurrentProjectPath = null;
                        if (InfoStripViewModel.Instance!.TransferPath != elvezoOptions.Instance.InfoStripOption.PrevTransferPath)
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed to...", elvezoOptions.Instance.InfoStripOption.PrevTransferPath);
                                InfoStripViewModel.Instance!.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;
                            });
                        }
                    });
                    return;
                }
                app = GetTargetApp(idx);

                // Keeps PrevTransferPath in step while an app runs, so the path restored later is
                // the last one that app used.
                if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath))
                {
                    elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
                }

                if (app.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
                {
                    ReaperSessionProc( s,  e );
                }
                else if (app.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
                {
                    PProSessionProc( s,  e);
                }
                else if (app.sTargetAppProc.ToLower().StartsWith("nuendo") || app.sTargetAppProc.ToLower().StartsWith("cubase"))
                {
                    OnNuendoTimedEvent();
                }
                else if (app.sTargetAppProc.ToLower().Contains("resolve"))
                {
                    ResolveSessionProc( s,  e);
                }
            }
        };

        _sessionTimer.Start();
    }

    /// <summary>
    /// Stops and disposes the session timer, clears the Reaper answer callback and resets the
    /// project display. Unless closing, it also restores the previous transfer path and announces
    /// it.
    /// </summary>
    public void StopSessionTimers( bool isClosing = false )
    {
        // The first check skips the lock when no timer exists. The second, under the lock, handles
        // a race with a tick or another stop call.
        if (_sessionTimer == null) return;
        lock ( _lockObject ) {
            if (_sessionTimer == null) return;
            _sessionTimer.Stop();
            _sessionTimer.Dispose();
            _sessionTimer = null;
            Permission.Permission.ReaperAnswerAction = null;
            // Reset project information when timers are stopped
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                TargetAppsOptionViewModel.Instance!.CurrentProjectName = "(none)";
                TargetAppsOptionViewModel.Instance!.CurrentProjectPath = null;
            });
            // Skipped while closing so no message or path change is queued during shutdown.
            if (isClosing == false)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    InfoStripViewModel.Instance!.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;
                    Utils.ShowMessage(LogEventType.Information,
                                        "Transfer Path Changed to...",
                                        InfoStripViewModel.Instance!.TransferPath);
                });
            }
        }
    }
}
