/*
 * Sends audio files and their text and timing metadata to a PPro panel over local HTTP, and keeps
 * a repeating session poll running against whichever target application is found. SpotPPro and
 * XferPPro drain parallel queues that hold one entry per file. For each file they call
 * sendCmdToPPro to import it, set its description, comments and optional in/out times, and then
 * place it, while BASS decode streams turn byte positions into seconds. readJsonFromString parses
 * the panel's replies, and the version read from the extension manifest decides whether paths and
 * text are sent base64-wrapped. StartSessionTimers and StopSessionTimers share _sessionTimer under
 * _lockObject and move the transfer path between TransferPath and PrevTransferPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Text;
using System.Xml;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Permission;
using elvezo.Services;
using ReactiveUI;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using Un4seen.Bass;
using Newtonsoft.Json;
using MonoMac.AppKit;

using Avalonia.Threading;
using elvezo.Views;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Models;
using elvezo.Models.Options;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    #region CALLBACKS

    /// <summary>
    /// Spots each queued file into the panel and returns isSpotted. That flag is set true once
    /// every command for a file succeeds, and set false when a metadata or placement command fails.
    /// A connection failure at any step ends the loop, and any exception returns false.
    /// </summary>
    private bool SpotPPro()
    {
        try
        {
            // create http request and send var string
            TargetAppsOption oTargetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool isSpotted = false;
            // With handles on, the target-track query is skipped and iOffset stays 0.
            bool isSpotHandles = oTargetAppsOption.IsSpotWithHandles;
            int iOffset = 0;
            string result = "";


            if (!isSpotHandles)
            {
                // Asks the panel for the targeted track; a reply such as {"tracknum":"2"} ends up
                // as iOffset 2.
                var webHeaderCollection = new WebHeaderCollection
                {
                    { "gettargettrack", "0" }
                };
                result = sendCmdToPPro(webHeaderCollection);

                // A reply containing "html" also matches sendCmdToPPro's own failure value. After
                // the message the method carries on; a reply that yields no pairs leaves iOffset
                // at 0.
                if (result.Contains("Unable to connect") || result.Contains("html"))
                {
                    IsSpotting = false;

                    Utils.ShowInfoMessageWithAction(LogEventType.Error,
                            "Adobe Premiere Error:",
                            "The elvezo PPro Panel is not responding.\r\nMake sure it's open inside Premiere from the /Window/Extensions menu.\r\nIf it was recently updated, restart Premiere.",
                            "Open Setup Info",
                            durationMsec: 8000,
                            moveToFront: true,
                            onAction: () =>
                            {
                                // The action button runs installPPro, which checks for the
                                // installed panel and offers its setup page.
                                installPPro();
                            });
                }
                Dictionary<string, string> map = readJsonFromString(result);
                if (map.Count == 0)
                {
                    iOffset = 0;
                }
                else
                {
                    string strOffset = "";
                    if (map.TryGetValue("tracknum", out strOffset) == true)
                    {
                        // A tracknum that is not an integer leaves iOffset at 0, since TryParse
                        // writes 0 on failure.
                        int.TryParse(strOffset, out iOffset);
                    }
                    else
                        iOffset = 0;
                }
            }

            // iCount is decremented after each fully spotted file, so at the placement test it is
            // the number of files still to go, the current one included.
            int iCount = filesToSpot.Count();
            int iLastSpotPos = filesToSpot.Count();
            // Running timeline position in seconds: each file placed with spotfiles starts where
            // the previous one ended.
            double iSpotFiles = 0;

            
            // filesToReferenceForSpot sets the number of iterations. The file, description and
            // comment queues are dequeued in step with it, so they must be filled in the same
            // order and hold at least as many entries.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel ftsfr = filesToReferenceForSpot.Dequeue();
                string strFile = filesToSpot.Dequeue();
                string strDescription = descriptionsToSpot.Dequeue();
                string strComments = commentsToSpot.Dequeue();

                // Line breaks become spaces because the description travels as an HTTP header
                // value, where a line break is refused and sendCmdToPPro would drop the header.
                strDescription = strDescription.Replace('\n', ' ');
                strDescription = strDescription.Replace('\r', ' ');

                strFile = strFile.Replace('\\', '/');
                // Copied before the quote escaping below, so BASS opens the path as it exists on
                // disk.
                string strBassFile = strFile;

                // Example: C:\x\it's.wav becomes C:/x/it\'s.wav after the slash change and quote
                // escaping.
                strFile = strFile.Replace("'", "\\'");
                strFile = strFile.Replace("\"", "\\\"");

                string spath = strFile;

                // The version is cached after the first successful read, so asking per file
                // touches the disk only while no version has been found.
                string extversion = ReadPProExtensionVerion();
                bool v_0_1_2_extversion = ComparePProExtensionVersion(extversion);


                // When ComparePProExtensionVersion rejects the installed version, the path,
                // description and comments are sent as UTF-8 base64 behind the base644 prefix.
                // Only the path is also URL-escaped, turning the base64 characters +, / and = into
                // %2B, %2F and %3D.
                if (!v_0_1_2_extversion)
                {
                    var tpath = strFile;
                    var base64Bytes = System.Text.Encoding.UTF8.GetBytes(tpath);
                    var b64path = Convert.ToBase64String(base64Bytes);
                    tpath = "base644" + Uri.EscapeDataString(b64path);
                    spath = tpath;

                    tpath = strDescription;
                    base64Bytes = System.Text.Encoding.UTF8.GetBytes(tpath);
                    b64path = Convert.ToBase64String(base64Bytes);
                    tpath = "base644" + b64path;
                    strDescription = tpath;


                    // Null comments are left unencoded.
                    if (strComments != null)
                    {
                        tpath = strComments;
                        base64Bytes = System.Text.Encoding.UTF8.GetBytes(tpath);
                        b64path = Convert.ToBase64String(base64Bytes);
                        tpath = "base644" + b64path;
                        strComments = tpath;
                    }
                }

                var webHeaderCollectionImportFiles = new WebHeaderCollection
                {
                    { "importfiles", "0" },
                    { "filename", spath },
                };

                result = sendCmdToPPro(webHeaderCollectionImportFiles);

                // A failed import ends the loop before the sync point, channel and sample-rate
                // queues are read for this file.
                if (result.Contains("Unable to connect") || result.Contains("html"))
                {
                    IsSpotting = false;
                    break;
                }

                // These three queues are dequeued only after the import succeeded.
                double syncPoint = syncPointToSpot.Dequeue();
                int iChannels = channelsToSpot.Dequeue();
                int sampleRate = (int)sampleRateToSpot.Dequeue();
                // A decode-only stream is opened just to turn byte positions into seconds using
                // the file's own format. It is freed when each iteration ends, however it ends.
                int a = Bass.BASS_StreamCreateFile(strBassFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                try
                {
                // BASS converts byte positions to seconds from the stream's own rate and channel
                // count, so zoomStartBytes and zoomEndBytes must be byte offsets into this same
                // file.
                double fileLengthPropSeconds = Bass.BASS_ChannelBytes2Seconds(a, Bass.BASS_ChannelGetLength(a));
                double syncPointPropSeconds = Bass.BASS_ChannelBytes2Seconds(a, (long)((int)syncPoint * iChannels * 2));
                double ZoomStartPropSeconds = Bass.BASS_ChannelBytes2Seconds(a, ftsfr.zoomStartBytes);
                double ZoomEndPropSeconds = Bass.BASS_ChannelBytes2Seconds(a, ftsfr.zoomEndBytes);
                double ZoomLengthPropSeconds = ZoomEndPropSeconds - ZoomStartPropSeconds;

                // Reference spotting of a region sends the zoom bounds directly as in and out
                // points, with no ratio or channel adjustment.
                if (isForceRef && ftsfr.IsRegion())
                {
                    Utils.DeepLogWrite("SpotPPro: Spot Ref.");

                    var s0 = TimeSpan.FromSeconds(ZoomStartPropSeconds);
                    var s1 = TimeSpan.FromSeconds(ZoomEndPropSeconds);
                    // Times go out as hh:mm:ss plus milliseconds padded to five digits: 75.25 s
                    // gives 00:01:15:00250.
                    var webHeaderCollectionSetMetadata = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        { "description", strDescription },
                        { "audioin", string.Format("{0}:{1:D5}", s0.ToString(@"hh\:mm\:ss"), s0.Milliseconds) },
                        { "audioout", string.Format("{0}:{1:D5}", s1.ToString(@"hh\:mm\:ss"), s1.Milliseconds) },
                        { "comments", strComments }
                    };

                    result = sendCmdToPPro(webHeaderCollectionSetMetadata);
                    if (result.Contains("Unable to connect") || result.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.", true);
                        isSpotted = false;
                        break;
                    }
                }
                else if (isSpotHandles && oTargetAppsOption.IdxSpotWithHandles == 0 && ftsfr.IsRegion())  //Spot File With Full Handles
                {
                    Utils.DeepLogWrite("SpotPPro: FULL HANDLES path");

                    double Ratio = FileRatio(ftsfr);
                    ZoomStartPropSeconds = PitchRatio(ZoomStartPropSeconds, ftsfr) * Ratio;
                    ZoomEndPropSeconds = PitchRatio(ZoomEndPropSeconds, ftsfr) * Ratio;
                    ZoomLengthPropSeconds = PitchRatio(ZoomLengthPropSeconds, ftsfr) * Ratio;

                    ZoomStartPropSeconds = Math.Round(ZoomStartPropSeconds, 5);
                    ZoomEndPropSeconds = Math.Round(ZoomEndPropSeconds, 5);
                    var iUiSR = GetTransferSampleRate(ftsfr.sample_rate);
                    // Down-mixed stereo divides by the channel count and doubles, so 12 s on a
                    // 6-channel file becomes 4 s. A mono down-mix or a solo divides by the count
                    // alone, and split files multiply by SplitCount. The channels != 0 tests keep
                    // the first two cases from dividing by zero.
                    if (ftsfr.isDMixStereo && ftsfr.channels != 0)
                    {
                        ZoomStartPropSeconds = ZoomStartPropSeconds / ftsfr.channels * 2;
                        ZoomEndPropSeconds = ZoomEndPropSeconds / ftsfr.channels * 2;
                    }
                    else if ((ftsfr.isDMixMono || iSoloed != 0) && ftsfr.channels != 0)
                    {
                        ZoomStartPropSeconds = ZoomStartPropSeconds / ftsfr.channels;
                        ZoomEndPropSeconds = ZoomEndPropSeconds / ftsfr.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        ZoomStartPropSeconds = ZoomStartPropSeconds * soundPlayer.SplitCount;
                        ZoomEndPropSeconds = ZoomEndPropSeconds * soundPlayer.SplitCount;
                    }
                    
                    // length holds the end time, not a span, so audioout is an absolute position
                    // like audioin.
                    var start = TimeSpan.FromSeconds(ZoomStartPropSeconds);
                    var length = TimeSpan.FromSeconds(ZoomEndPropSeconds);
                    
                    var webHeaderCollectionSetMetadata = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        { "description", strDescription },
                        { "audioin", string.Format("{0}:{1:D5}", start.ToString(@"hh\:mm\:ss"), start.Milliseconds) },
                        { "audioout", string.Format("{0}:{1:D5}", length.ToString(@"hh\:mm\:ss"), length.Milliseconds) },
                        { "comments", strComments }
                    };

                    result = sendCmdToPPro(webHeaderCollectionSetMetadata);
                    if (result.Contains("Unable to connect") || result.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.", true);
                        isSpotted = false;
                        break;
                    }
                }
                else if (isSpotHandles && oTargetAppsOption.IdxSpotWithHandles != 0 && ftsfr.IsRegion())  //Spot File With Handles
                {
                    Utils.DeepLogWrite($"SpotPPro SWH: zoomStartBytes={ftsfr.zoomStartBytes} zoomEndBytes={ftsfr.zoomEndBytes} startSec={ftsfr.startSec} endSec={ftsfr.endSec} isZoomed={ftsfr.isZoomed} mrkYellowVisible={ftsfr.mrkYellowVisible} fileLength={fileLengthPropSeconds}");
                    double FullHandlePropSeconds = PitchRatio(this.GetHandleSeconds(), ftsfr);
                    double RatioFile = FileRatio(ftsfr);

                    FullHandlePropSeconds = Math.Round(FullHandlePropSeconds, 2);
                    ZoomStartPropSeconds = FullHandlePropSeconds;
                    ZoomLengthPropSeconds = PitchRatio(ZoomLengthPropSeconds, ftsfr) * RatioFile;
                    Utils.DeepLogWrite($"SpotPPro SWH: handleSizeRatio={FullHandlePropSeconds} ratio={RatioFile} start={ZoomStartPropSeconds} length={ZoomLengthPropSeconds}");
                    double RegionStartPropSeconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(a, ftsfr.zoomStartBytes) * RatioFile, ftsfr);
                    double RegionEndPropSeconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(a, ftsfr.zoomEndBytes) * RatioFile, ftsfr);
                    // The stereo down-mix changes only the span here. The mono or solo case also
                    // rescales the region bounds, and split files multiply all three by
                    // SplitCount.
                    if (ftsfr.isDMixStereo && ftsfr.channels != 0)
                    {
                        ZoomLengthPropSeconds = ZoomLengthPropSeconds / ftsfr.channels * 2;
                    }
                    else if (ftsfr.isDMixMono || iSoloed != 0)
                    {
                        RegionStartPropSeconds = RegionStartPropSeconds / ftsfr.channels;
                        RegionEndPropSeconds = RegionEndPropSeconds / ftsfr.channels;
                        ZoomLengthPropSeconds = ZoomLengthPropSeconds / ftsfr.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        RegionStartPropSeconds = RegionStartPropSeconds * soundPlayer.SplitCount;
                        RegionEndPropSeconds = RegionEndPropSeconds * soundPlayer.SplitCount;
                        ZoomLengthPropSeconds = ZoomLengthPropSeconds * soundPlayer.SplitCount;
                    }

                    // Clamp start: cannot go before file beginning (0)
                    if (ZoomStartPropSeconds <= 0)
                        ZoomStartPropSeconds = 0.0;
                    // Clamp: if start pushed before region start (near file end), extend region backward
                    if (RegionStartPropSeconds < ZoomStartPropSeconds)
                    {
                        ZoomStartPropSeconds = RegionStartPropSeconds;
                        ZoomLengthPropSeconds = RegionEndPropSeconds - RegionStartPropSeconds;
                    }
                    // Clamp end: cannot exceed file duration
                    if ((ZoomStartPropSeconds + ZoomLengthPropSeconds) > fileLengthPropSeconds)
                        ZoomLengthPropSeconds = fileLengthPropSeconds - ZoomStartPropSeconds;
                    // Worked case with a 2 s handle and a region from 1.5 to 3.5 s: the start
                    // drops to 1.5, the span stays 2 and the end is 3.5. A region from 5 to 7 s
                    // keeps the start at 2 and ends at 4. A 10 s span from 2 s in an 8 s file is
                    // cut to 6 s, ending at 8.
                    ZoomEndPropSeconds = ZoomStartPropSeconds + ZoomLengthPropSeconds;

                    ZoomStartPropSeconds = Math.Round(ZoomStartPropSeconds, 5);
                    ZoomEndPropSeconds = Math.Round(ZoomEndPropSeconds, 5);
                    var iUiSR = GetTransferSampleRate(ftsfr.sample_rate);
                    var start = TimeSpan.FromSeconds(ZoomStartPropSeconds);
                    var length = TimeSpan.FromSeconds(ZoomEndPropSeconds);
                    Utils.DeepLogWrite($"SpotPPro SWH FINAL: start={ZoomStartPropSeconds} stop={ZoomEndPropSeconds} audioin={string.Format("{0}:{1:D5}", start.ToString(@"hh\:mm\:ss"), start.Milliseconds)} audioout={string.Format("{0}:{1:D5}", length.ToString(@"hh\:mm\:ss"), length.Milliseconds)}");

                    var webHeaderCollectionSetMetadata = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        { "description", strDescription },
                        { "audioin", string.Format("{0}:{1:D5}", start.ToString(@"hh\:mm\:ss"), start.Milliseconds) },
                        { "audioout", string.Format("{0}:{1:D5}", length.ToString(@"hh\:mm\:ss"), length.Milliseconds) },
                        { "comments", strComments }
                    };

                    result = sendCmdToPPro(webHeaderCollectionSetMetadata);
                    if (result.Contains("Unable to connect") || result.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.", true);
                        isSpotted = false;
                        break;
                    }
                }
                else
                {
                    Utils.DeepLogWrite($"SpotPPro: NO HANDLES path (bSpotWithHandles={isSpotHandles} IdxSpotWithHandles={oTargetAppsOption.IdxSpotWithHandles} IsRegion={ftsfr.IsRegion()} isForceRef={isForceRef})");
                    var webHeaderCollectionSetMetadata = new WebHeaderCollection
                    {
                        { "setmetadata", "0" },
                        { "description", strDescription },
                        { "comments", strComments }
                    };
                    result = sendCmdToPPro(webHeaderCollectionSetMetadata);
                    if (result.Contains("Unable to connect") || result.Contains("html"))
                    {
                        Utils.SetMark("PPro Panel NOT Open.", true);
                        isSpotted = false;
                        break;
                    }
                }
                // When more than one file remains and in-line spotting is off, each file goes to
                // its own track counting up from iOffset; a target track of 2 gives tracks 2, 3
                // and so on. Otherwise spotfiles carries the running start, formatted with the
                // invariant culture so the decimal separator is a dot under any system locale.
                WebHeaderCollection webHeaderCollection = null;
                if (iCount > 1 && oTargetAppsOption.IsSpotMultipleFilesInLine == false)
                {
                    webHeaderCollection = new WebHeaderCollection
                                    {
                                      { "spotmultifiles", "0" },
                                      { "tracknum",  iOffset.ToString()},
                                    };
                    iOffset++;
                }
                else
                {
                    webHeaderCollection = new WebHeaderCollection
                                    {
                                      { "spotfiles", iSpotFiles.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                                    };
                    // A reference region advances the timeline by its zoom span, and every other
                    // file by its full length. Files of 10 s and 4.5 s are placed at 0 and 10.
                    if (isForceRef && ftsfr.IsRegion())
                        iSpotFiles += ZoomLengthPropSeconds;
                    else
                        iSpotFiles += fileLengthPropSeconds;
                }
                // A placement failure ends the loop with isSpotted false, and any files still
                // queued stay in the queues.
                result = sendCmdToPPro(webHeaderCollection);
                if (result.Contains("Unable to connect") || result.Contains("html"))
                {
                    Utils.SetMark("PPro Panel NOT Open.", true);
                    isSpotted = false;
                    break;
                }
                iCount--;
                isSpotted = true;
                }
                finally
                {
                if (a != 0)
                {
                    Bass.BASS_StreamFree(a);
                }
                }
            }

            return isSpotted;
        }
        catch 
        {
            // Any exception ends spotting with false, for example a dequeue on an empty queue or a
            // version string that is not numeric. Entries already dequeued are not put back.
            return false;
        }
    }

    /// <summary>
    /// Imports each queued file and sets its description and comments, with no timing and no
    /// placement. It reads only the file, description and comment queues and stops at the first
    /// failure. Only a failed import shows a warning.
    /// </summary>
    private void XferPPro()
    {
        BringToForeground();
        // create http request and send var string
        int iCount = filesToSpot.Count();
        while (filesToSpot.Count > 0)
        {
            string strFile = filesToSpot.Dequeue();
            string strDescription = descriptionsToSpot.Dequeue();
            string strComments = commentsToSpot.Dequeue();

            strDescription = strDescription.Replace('\n', ' ');
            strDescription = strDescription.Replace('\r', ' ');

            // Same slash change and quote escaping as SpotPPro, but no base64 wrapping here,
            // whatever the extension version.
            strFile = strFile.Replace('\\', '/');

            strFile = strFile.Replace("'", "\\'");
            strFile = strFile.Replace("\"", "\\\"");

            var webHeaderCollectionImportFiles = new WebHeaderCollection
            {
                { "importfiles", "0" },
                { "filename", strFile },
            };
            string result = sendCmdToPPro(webHeaderCollectionImportFiles);
            if (result.Contains("Unable to connect") || result.Contains("html"))
            {
                Utils.ShowInfoMessage(LogEventType.Warning,
                        "Adobe Premiere Extension Error:",
                        "The elvezo PPro Panel is not responding.\r\nMake sure it's open inside Premiere from the /Window/Extensions menu.\r\nIf it was recently updated, restart Premiere.");
                return;
            }
            var webHeaderCollectionSetMetadata = new WebHeaderCollection
            {
                { "setmetadata", "0" },
                { "description", strDescription },
                { "comments", strComments }
            };
            result = sendCmdToPPro(webHeaderCollectionSetMetadata);
            if (result.Contains("Unable to connect") || result.Contains("html"))
            {
                return;
            }
            iCount--;
        }
    }

    /// <summary>
    /// Sends one command as an empty form-encoded POST to a local HTTP endpoint, with the command
    /// name and its arguments carried as request headers. It blocks on .Result until the reply
    /// arrives or the 2.5 s timeout passes. Any exception returns "html", which every caller treats
    /// as failure, just like a real HTML reply.
    /// </summary>
    private string sendCmdToPPro(WebHeaderCollection webHeaderCollection)
    {
        string responseString = "";

        try
        {
            using var _client = new System.Net.Http.HttpClient();
            _client.Timeout = TimeSpan.FromMilliseconds(2500);      
            
            StringContent sc = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

            // A header that the client refuses, such as a value containing a line break, is
            // skipped without notice, so the command goes out without it.
            foreach (string key in webHeaderCollection)
            {
                try
                {
                    _client.DefaultRequestHeaders.Add(key, webHeaderCollection[key]);
                }
                catch { }
            }
            // A non-success status code does not throw here; its body is returned like any other
            // reply.
            var response = _client.PostAsync("http://127.0.0.1:8007/", sc).Result;
            responseString = response.Content.ReadAsStringAsync().Result;

            Console.WriteLine(response.StatusCode);
        }
        catch 
        {
            responseString = "html";
        }

        return responseString;
    }

    /// <summary>
    /// Flattens JSON into string pairs by matching each scalar token with the most recent property
    /// name, so nesting is ignored. Tokens without a value, such as object starts or JSON null, are
    /// skipped. A repeated key, for example from an array, makes Add throw, and the catch then
    /// returns the pairs gathered so far, as it does for text that is not JSON.
    /// </summary>
    private Dictionary<string, string> readJsonFromString(string json)
    {
        Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
        try
        {
            string recentKey = "";
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            string recentValue = "";

            while (reader.Read())
            {
                if (reader.Value != null)
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        recentKey = reader.Value.ToString();
                    }
                    else
                    {
                        recentValue = reader.Value.ToString();
                        jsonDictionary.Add(recentKey, recentValue);
                    }
                }
            }
            reader.Close();
        }
        catch (Exception) { }
        return jsonDictionary;
    }

    /// <summary>
    /// Returns ExtensionBundleVersion from the first ExtensionManifest element of the panel's
    /// manifest. It returns an empty string when the extension folder, manifest or index page is
    /// missing. A found version is cached in sPProExtensionVersion; an empty result is not, so
    /// later calls look again.
    /// </summary>
    private string ReadPProExtensionVerion()
    {
        if(sPProExtensionVersion != string.Empty) return sPProExtensionVersion;

        if (ExistPProExtensionVersion() == false) return "";

        // The extension folder is looked up under the 32-bit Program Files location read from the
        // environment.
        string programFiles = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
        string extensionPath = Path.Combine(programFiles, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
        string manifestPath = Path.Combine(extensionPath, "CSXS", "manifest.xml");
        string indexHtmlPath = Path.Combine(extensionPath, "index.html");
        if (
                Directory.Exists(extensionPath)
                && File.Exists(manifestPath)
                && File.Exists(indexHtmlPath)
            )
        {
            var doc = new XmlDocument();
            doc.Load(manifestPath);
            var nodes = doc.GetElementsByTagName("ExtensionManifest");
            if (nodes != null && nodes.Count > 0)
            {
                var version = nodes[0].Attributes["ExtensionBundleVersion"];
                sPProExtensionVersion = version.Value;
                return version.Value;
            }
        }
        return "";
    }

    /// <summary>
    /// Runs the session handler for the detected target application once, right away. It then
    /// replaces any existing _sessionTimer with one that repeats the detection and the handler
    /// every 7 s. Nothing starts when both configured target apps are none.
    /// </summary>
    public void StartSessionTimers()
    {
        Utils.DeepLogWrite("StartSessionTimers:");
        TargetAppModel taM;
        TargetAppModel taA;

        taM = GetTargetApp(0);
        taA = GetTargetApp(1);

        // Check if both target apps are "none" - if so, don't start
        if (taM.sTargetAppProc == "none" && taA.sTargetAppProc == "none")
        {
            Utils.DeepLogWrite("StartSessionTimers: Both target apps are set to 'none', not starting timer");
            TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
            TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
            return;
        }

        int idx = CheckTargetAppRunning(false);
        // -1 means no target app is running. The project display is reset, but the method goes on
        // and still starts the timer.
        if (idx == -1)
        {
            TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
            TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
        }

        TargetAppModel app = GetTargetApp(idx);

        Utils.DeepLogWrite("StartSessionTimers: app: " + app.sTargetAppProc);
        // PrevTransferPath is updated here only while TransferPath is one of the stored paths, so
        // a later restore returns to a path from PathsStores.
        if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath))
        {
            elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
        }

        // Process names are compared lower-cased: some by exact match, two by prefix and one by
        // substring.
        if (app.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
        {
            ReaperSessionProc(null, null);
        }
        else if (app.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
        {
            PProSessionProc(null, null);
        }
        else if (app.sTargetAppProc.ToLower().StartsWith("nuendo")
                    || app.sTargetAppProc.ToLower().StartsWith("cubase")
            )
        {
            OnNuendoTimedEvent();
        }
        else if (app.sTargetAppProc.ToLower().CompareTo("protools") == 0)
        {
            ProToolsSessionProc(null, null);
            Utils.DeepLogWrite("StartSessionTimers: ProToolsSessionProc()");
        }
        else if (app.sTargetAppProc.ToLower().Contains("resolve"))
        {
            ResolveSessionProc(null, null);
            Utils.DeepLogWrite("StartSessionTimers: ResolveSessionProc()");
        }
        // The existing timer is stopped and disposed first, so a repeated call replaces the timer
        // instead of adding a second one.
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
        // Elapsed runs on a thread-pool thread, so UI-bound properties are set through
        // RxApp.MainThreadScheduler. _lockObject serialises ticks with each other and with
        // StopSessionTimers.
        _sessionTimer.Elapsed += (s, e) =>
        {
            lock (_lockObject)
            {
                TargetAppModel taM;
                TargetAppModel taA;

                taM = GetTargetApp(0);
                taA = GetTargetApp(1);

                // If both target apps are "none", stop the timer and clear project name
                if (taM.sTargetAppProc == "none" && taA.sTargetAppProc == "none")
                {
                    Utils.DeepLogWrite("Session timer: Both target apps are 'none', stopping timer");
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                    });
                    // StopSessionTimers takes _lockObject again; the lock is re-entrant on the
                    // same thread, so this call does not block.
                    StopSessionTimers();
                    return;
                }

                // idx and app are the enclosing method's locals captured by this lambda, so each
                // tick overwrites them.
                idx = CheckTargetAppRunning(false);
                if (idx == -1)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;

                        var strTransferFolder = InfoStripViewModel.Instance.TransferPath;
                        // If the transfer path was changed while the app ran, it is set back to
                        // PrevTransferPath and the user is told.
                        if (strTransferFolder != elvezoOptions.Instance.InfoStripOption.PrevTransferPath)
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Utils.ShowMessage(
                                    LogEventType.Information,
                                    "Transfer Path Changed to...",
                                    elvezoOptions.Instance.InfoStripOption.PrevTransferPath);

                                InfoStripViewModel.Instance.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;
                            });
                        }
                    });

                    // Don't stop timer - just keep it running. When apps restart, CheckTargetAppRunning will find them again.
                    return;
                }
                app = GetTargetApp(idx);
                if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath))
                {
                    elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
                }
                if (app.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
                {
                    ReaperSessionProc(s, e);
                }
                else if (app.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
                {
                    PProSessionProc(s, e);
                }
                else if (app.sTargetAppProc.ToLower().StartsWith("nuendo")
                            || app.sTargetAppProc.ToLower().StartsWith("cubase")
                    )
                {
                    OnNuendoTimedEvent();
                }
                else if (app.sTargetAppProc.ToLower().Contains("resolve"))
                {
                    ResolveSessionProc(s, e);
                }
            }
        };

        _sessionTimer.Start();
    }

    /// <summary>
    /// Stops and disposes the session timer and resets the shown project. The null test is repeated
    /// inside the lock because a tick on another thread may have stopped the timer between the
    /// first check and taking the lock. Unless the app is closing, TransferPath is restored to
    /// PrevTransferPath on the UI thread and a message is shown.
    /// </summary>
    public void StopSessionTimers(bool isClosing = false)      
    {
        if (_sessionTimer == null) return;

        lock (_lockObject)
        {
            if (_sessionTimer == null) return;
            _sessionTimer.Stop();
            _sessionTimer.Dispose();
            _sessionTimer = null;

            Permission.Permission.ReaperAnswerAction = null;
            
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
            });
            if (isClosing == false)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    InfoStripViewModel.Instance.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;

                    Utils.ShowMessage(
                        LogEventType.Information,
                        "Transfer Path Changed to...",
                        InfoStripViewModel.Instance.TransferPath);
                });
            }
        }
    }

    /// <summary>
    /// Being async void, this cannot be awaited, and all exceptions, including those after the
    /// await, end in the empty catch. Without the extension it warns and opens the setup page in
    /// the default browser through the shell. With the extension it shows the installed version and
    /// opens the page only on the primary button.
    /// </summary>
    private async void installPPro()
    {
        try
        {
            string plugin_url = @"https://www.vendor-support.example/kb/PPro/";

            if (ExistPProExtensionVersion() == false)
            {
                Utils.ShowMessage(
                    LogEventType.Warning,
                    "PPro Panel Not Found",
                    "The elvezo PPro Panel is not installed.\r\nIt is included with the ElveZo installer.\r\nVisit the link for setup info.");

                Process.Start(new ProcessStartInfo { FileName = plugin_url, UseShellExecute = true });
                return;
            }

            string version = ReadPProExtensionVerion();
            string sTitle = $"\r\nThe PPro Panel (Version {version}) is currently installed on your system.";

            var result = await Utils.ShowQuestion(sTitle,
                        "Would you like to visit the setup page for troubleshooting info?");
            if (result == ContentDialogResult.Primary)
            {
                Process.Start(new ProcessStartInfo { FileName = plugin_url, UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns true when it changed TransferPath. A current path outside PathsStores is replaced by
    /// PrevTransferPath if that one is stored; otherwise both are set to
    /// Utils.GetTransferPathFolder(). A stored current path is kept, and it also becomes
    /// PrevTransferPath when the previous one is no longer stored.
    /// </summary>
    private bool CheckTransferPathWhenNoRunningDAW()
    {
        if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.TransferPath) == false)
        {
            if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.PrevTransferPath))
            {
                elvezoOptions.Instance.InfoStripOption.TransferPath = elvezoOptions.Instance.InfoStripOption.PrevTransferPath;
                return true;
            }
            else
            {
                elvezoOptions.Instance.InfoStripOption.TransferPath = Utils.GetTransferPathFolder();
                elvezoOptions.Instance.InfoStripOption.PrevTransferPath = Utils.GetTransferPathFolder();
                return true;
            }
        }
        else
        {
            if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Contains(elvezoOptions.Instance.InfoStripOption.PrevTransferPath) == false)
            {
                elvezoOptions.Instance.InfoStripOption.PrevTransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
            }
            return false;
        }
    }

    /// <summary>
    /// Joins the first two version parts as digits and compares the result: "1.2.3" gives 12 and
    /// false, "20.21.0" gives 2021 and true. Fewer than three parts give false, and parts that are
    /// not digits make Convert.ToInt32 throw FormatException. A true result makes SpotPPro skip the
    /// base64 wrapping.
    /// </summary>
    private bool ComparePProExtensionVersion(string version)
    {
        string[] split = version.Split('.');
        if (split.Length >= 3)
        {
            int iVersion = Convert.ToInt32(split[0] + split[1]);
            if (iVersion >= 2021)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// All three must exist: the extension folder, its manifest and its index page.
    /// </summary>
    private bool ExistPProExtensionVersion()
    {
        string programFiles = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
        string extensionPath = Path.Combine(programFiles, "Common Files", "Adobe", "CEP", "extensions", "com.elvezo.elvezoPPro");
        string manifestPath = Path.Combine(extensionPath, "CSXS", "manifest.xml");
        string indexHtmlPath = Path.Combine(extensionPath, "index.html");
        if (
                Directory.Exists(extensionPath)
                && File.Exists(manifestPath)
                && File.Exists(indexHtmlPath)
            )
        {
            return true;
        }
        return false;
    }

    #endregion

}
