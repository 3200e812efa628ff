/*
 * Builds the output filename for one tag from rename settings, selection and transfer state, and
 * can make a path unique on disk. CreateName first picks a base from the filename and description.
 * It then applies the rename rules, adds a track or speaker label, caps the length, wraps the name
 * in a prefix and postfix and appends a time range. Last come markers for processing, reversal,
 * channel and pitch, and the extension. The static fields sPre, sPost and maxlength are shared
 * state: GetPrePost and GetMaxFileLength must run before CreateName or RenameDescription reads
 * them. CreateUniqueFilename appends or bumps a " (n)" suffix until no file with that path exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.Views;
using Avalonia.Controls;
using Tools = elvezo.ViewModels.Tools;
using Options = elvezo.ViewModels.Options;


namespace elvezo.Services
{
    /// <summary>
    /// Builds target filenames from tags and rename options.
    /// </summary>
    public static class NewNameUtil
    {
        public static string sPre = "";
        public static string sPost = "";
        public static int maxlength = 0;


        /// <summary>
        /// Sets sPre and sPost from the rename view model. Both become empty when renaming is
        /// disabled.
        /// </summary>
        public static void GetPrePost()
        {
            if (Tools.RenameViewModel.Instance.IsEnabled)
            {
                var idxPre = Tools.RenameViewModel.Instance.IdxPre;
                var idxPost = Tools.RenameViewModel.Instance.IdxPost;
                string strPre = "";
                string strPost = "";
                // Indexes 0 to 3 select no separator, "-", "_" or a space. Any other index leaves
                // the separator empty.
                switch (idxPre)
                {
                    case 0:
                        strPre = "";
                        break;
                    case 1:
                        strPre = "-";
                        break;
                    case 2:
                        strPre = "_";
                        break;
                    case 3:
                        strPre = " ";
                        break;
                }

                switch (idxPost)
                {
                    case 0:
                        strPost = "";
                        break;
                    case 1:
                        strPost = "-";
                        break;
                    case 2:
                        strPost = "_";
                        break;
                    case 3:
                        strPost = " ";
                        break;
                }

                sPre = Tools.RenameViewModel.Instance.PreText + strPre;
                sPost = strPost + Tools.RenameViewModel.Instance.PostText;
                // A one-character result is dropped. With empty PreText and index 1 the lone "-"
                // is cleared, and a one-character PreText with no separator is cleared too.
                if (sPre.Length == 1)
                {
                    sPre = "";
                }

                if (sPost.Length == 1)
                {
                    sPost = "";
                }
            }
            else
            {
                sPre = "";
                sPost = "";
            }
        }


        /// <summary>
        /// Maps the chosen index to a character limit. Any other index leaves maxlength at its
        /// previous value, which starts at 0.
        /// </summary>
        private static void GetMaxFileLength()
        {
            switch (Tools.RenameViewModel.Instance.IdxMaxFilenameLength)
            {
                case 0:
                    maxlength = 246;
                    break;
                case 1:
                    maxlength = 31;
                    break;
                case 2:
                    maxlength = 64;
                    break;
                case 3:
                    maxlength = 128;
                    break;
                case 4:
                    maxlength = 180;
                    break;
            }
        }


        /// <summary>
        /// pathLength is the length of the target directory path. It feeds the 250-character
        /// estimate below. bCopyTag makes pitch and time range apply even when more than one item
        /// is selected.
        /// </summary>
        public static string CreateName(TagModel tag, int pathLength, bool bCopyTag)
        {
            string fname = tag.sFilename;
            string description = tag.description;
            double startSec = tag.startSec;
            double endSec = tag.endSec;
            int channel = tag.extractedChanNum;
            bool isS2M = tag.isSummed2Mono || tag.isDMixMono;
            int isSoloed = tag.solo;
            bool isExtracted = tag.isExtracted;
            bool isReversed = tag.isReversed;
            bool isSplitFiles = tag.isSplitFiles;
            bool isStereo = tag.isDMixStereo;

            string pitch = "0";
            // A reversed file whose name already contains "_Rvrs" gets no pitch suffix and no time
            // range.
            bool isReversing = isReversed && fname.Contains("_Rvrs");
            string times = "";
            if ((MainWindowViewModel.Instance.isSingleSelected()) | bCopyTag)
            {
                if (!isReversing)
                { pitch = MainWindowViewModel.Instance.PitchSliderRatio(); }

                // Both -1 and both 0 mean the tag has no range. Any other pair, such as 1.254 and
                // 3.5, becomes " (1.25-3.5)".
                if (isReversing)
                { times = ""; }
                else if (startSec == -1.0 && endSec == -1.0)
                { times = ""; }
                else if (startSec == 0.0 && endSec == 0.0)
                { times = ""; }
                else
                { 
                    bool iswh = elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;
                    bool isim = elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles == 0;
                    bool bisSpotting = MainWindowViewModel.Instance.IsSpotting;
                    if (iswh && isim && bisSpotting )
                    {
                        /* Don't add (x-y) suffix to target filename when ImportMix, SpotWithHandles and bIsSpotting */
                        times = "";
                    } 
                    else 
                    {
                        times = string.Format(" ({0}-{1})", Math.Round(startSec, 2), Math.Round(endSec, 2));
                    }
                }
            }

            // Extension is dropped before the base is chosen, so it never appears inside the new
            // name.
            string name = TargetNaming(Path.GetFileNameWithoutExtension(fname), description);

            if (Tools.RenameViewModel.Instance.IsEnabled)
            {
                name = Utils.StripIllegals(name);
                if (isSplitFiles)
                {
                    // Split-file suffixes are stripped only for extracted, soloed or
                    // summed-to-mono output.
                    if ((isExtracted || isSoloed != 0) | isS2M)
                    {
                        name = Utils.StripSplitExtensions(name);
                    }
                }
            }

            try
            {
                // Appends the track name in parentheses if there is one, otherwise a speaker
                // label. Solo index n uses entry n - 1, and channel c uses entry c - 1 when the
                // list is long enough. An exception here is logged and leaves the name as it was.
                if (isExtracted || isSoloed != 0)
                {
                    string trackname = "";
                    trackname = MainWindowViewModel.Instance.GetTrackName(channel, false);
                    if (trackname != "")
                    {
                        name = string.Format("{0} ({1})", name, trackname);
                    }
                    else
                    {
                        List<string> spkorder = Utils.GetSpeakerOrder();
                        if (spkorder != null)
                        {
                            if (isSoloed > 0)
                            { name = string.Format("{0} ({1})", name, spkorder[isSoloed - 1].Trim());}
                            else if (spkorder != null && spkorder.Count > (channel - 1))
                            { name = string.Format("{0} ({1})", name, spkorder[channel - 1].Trim());}
                        }
                    }
                }
            }               
            catch (Exception ex)
            {
                Console.WriteLine("CreateName Error: " + ex.Message);
                Utils.DeepLogWrite("CreateName Error: " + ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Services/NewNameUtil.cs", "CreateName", 190);
            }

            // Must run here because sPre and sPost feed both the length estimate and the final
            // assembly below.
            GetPrePost();
            if (Tools.RenameViewModel.Instance.IsEnabled)
            {
                // Replace runs first, then RenameRemove, then the batch rule. Each step works on
                // the previous step's output.
                name = Utils.ReplaceWithThis(name, Tools.RenameViewModel.Instance.ReplaceText,
                    Tools.RenameViewModel.Instance.WithText);
                /* Note:  The steps below based on regex must be done in the above run order */
                name = RenameRemove(name);
                name = Tools.RenameViewModel.Instance.ApplyBatchRule(name);
            }

            /* Note:  Apply maxlength only to name (ignore the _Rvrs, _Prcs and .pitch extensions) */
            GetMaxFileLength();

            // The cap covers the name plus the time range. Example: with maxlength 31 and an
            // 11-character range, a 40-character name is cut to 20.
            if (name.Length + times.Length > maxlength)
            {
                name = name.Substring(0, maxlength-times.Length);
            }

            if (MainWindowViewModel.Instance.IsSpotting)
            {
                name = Utils.RemoveDiacritics(name);
            }

            /* Calculate 'new filename length' and adjust name if too long for PC filepath limit (250) */
            int newNameLen = (pathLength + 2) + name.Length + times.Length + sPre.Length + sPost.Length;
            // Adds the lengths of the markers appended further down, so the estimate covers the
            // final name before they exist. Example: a 200-character path and a 60-character name
            // give 262. That is over 254, so 12 characters are cut and the total becomes 250.
            if (!Utils.IsVSTEmpty(true)) { newNameLen += 5; }/* _Prcs */
            if (isReversed) { newNameLen += 4; }/* _Rvrs */
            if (pitch != "0") { newNameLen += 10; }/* .100 */
            if (channel > 0)
            { newNameLen += 2 + channel.ToString().Length; } /* .A2 */
            else
            { if (isSoloed != 0) { newNameLen += 2 + isSoloed.ToString().Length; } /* .A1 */
              else { if (isS2M) { newNameLen += 2; } /* .M */
                     else {  if (isStereo) { newNameLen += 3; } } /* .ST */
                   }
            }
            // The trim targets 250 even though it only starts above 254. Math.Max keeps the remove
            // index at 0 or above when the name is shorter than the excess.
            if (newNameLen > 254)
            {
                int num = newNameLen - 250;
                name = name.Remove(Math.Max(0, name.Length - num));
            }

            // Prefix and postfix wrap only the name. The time range always comes after the
            // postfix.
            name = string.Format("{0}{1}{2}{3}", sPre, name, sPost, times);

            if (Tools.RenameViewModel.Instance.IsStripPCIllegalsActive && Tools.RenameViewModel.Instance.IsStripPCIllegals)
            {
                name = Utils.StripIllegalsForMAC(name);
            }

            if (!Utils.IsVSTEmpty(true))
            {
                name += "_Prcs";
            }

            // Guards against adding a second "_Rvrs" when the base name already carries one.
            if (isReversed && !name.Contains ("_Rvrs"))
            {
                name += "_Rvrs";
            }

            /* one ch is Extracted */
            if (channel > 0)
            {
                // Suffix precedence is extracted channel, then solo index, then mono, then stereo,
                // the same order the length estimate uses.
                name = name + ".A" + channel.ToString();
            }
            else if (isSoloed != 0)
            {
                name = name + ".A" + isSoloed.ToString();
            }
            else if (isS2M)
            {
                name += ".M";
            }
            else if (isStereo)
            {
                name += ".ST";
            }

            if (pitch != "0")
            {
                name += pitch;
            }

            // Outside a transfer the extension is always .wav. During a transfer, format index 0
            // gives .wav and any other index gives .flac.
            if (MainWindowViewModel.Instance.IsTransfering)
            {
                // target is decided by TransferOption 
                if (Options.TransferOptionViewModel.Instance.IdxFileFormat == 0)
                {
                    name += ".wav";
                }
                else
                {
                    name += ".flac";
                }
            }
            else // NOT in Transfer
            {
                name += ".wav";
            }

            return name;
        }


        /* Check 'filepath' and generate a unique path if the file already exists */
        public static string CreateUniqueFilename(string filepath, int iSoloed, bool bIsAnyChannelMuted, out bool isFilenameDuplicated)
        {
            // Returns filepath unchanged when unique names are off, no processing is active,
            // nothing is soloed and no channel is muted.
            isFilenameDuplicated = false; 

            bool bSkip = false;
            if (!elvezo.Models.elvezoOptions.Instance.TransfersOption.IsCreateUniqueFilenames
                && Utils.IsVSTEmpty(true)
                && iSoloed == 0 && !bIsAnyChannelMuted)
                bSkip = true;

            if (bSkip)
                return filepath;

            // The out flag is true only when a file with the given path exists.
            if (File.Exists(filepath))
            {
                isFilenameDuplicated = true;
                string path = Path.GetDirectoryName(filepath); 
                string filenameNoExt = Path.GetFileNameWithoutExtension(filepath);
                string ext = Path.GetExtension(filepath);

                int index = 1;

                // Handle an existing " (n)" suffix
                Match match = Regex.Match(filepath, @"(.+) \((\d+)\)\.\w+");
                if (match.Success)
                {
                    filenameNoExt = match.Groups[1].Value; // basename
                    index = int.Parse(match.Groups[2].Value); // n
                }

                // Keep checking if the file name already exists in the directory
                do
                {
                    index++;
                    filepath = Path.Combine(path, string.Format("{0} ({1}){2}", filenameNoExt, index, ext));
                }
                while (File.Exists(filepath));
            }

            return filepath;
        }



        /// <summary>
        /// Unlike CreateName, this strips illegal characters and applies replace even when renaming
        /// is disabled. It skips the batch rule and length limits.
        /// </summary>
        public static string RenameDescription(string desc)
        {
            desc = Utils.StripIllegals(desc);
            GetPrePost();
            desc = Utils.ReplaceWithThis(desc, Tools.RenameViewModel.Instance.ReplaceText,
                Tools.RenameViewModel.Instance.WithText);
            /* Note:  The steps below based on regex must be done in the above run order */
            desc = RenameRemove(desc);
            desc = sPre + desc + sPost;
            return desc;
        }


        /// <summary>
        /// IdxBase 0 keeps the filename and 1 uses the description. Index 2 gives "name -
        /// description" and 3 gives "description - name". When the two are equal ignoring case, as
        /// "Door" and "door", the result is just the description.
        /// </summary>
        static string TargetNaming(string name, string sDescription)
        {
            switch (Tools.RenameViewModel.Instance.IdxBase)
            {
                case 1:
                    name = sDescription;
                    break;
                case 2:
                    if (name.ToLower() != sDescription.ToLower())
                    {
                        name = name + " - " + sDescription;
                    }
                    else
                    {
                        name = sDescription;
                    }
                    break;
                case 3:
                    if (name.ToLower() != sDescription.ToLower())
                    {
                        name = sDescription + " - " + name;
                    }
                    else
                    {
                        name = sDescription;
                    }
                    break;
                case 0:
                    break;
            }
            return name;
        }


        /// <summary>
        /// IdxRemove picks at most one transform from 1 to 7. Space removal is a separate switch
        /// applied after it. The whole method is a no-op while renaming is disabled.
        /// </summary>
        public static string RenameRemove(string name)
        {
            if (!Tools.RenameViewModel.Instance.IsEnabled)
                return name;

            switch (Tools.RenameViewModel.Instance.IdxRemove)
            {
                case 1:
                    name = Utils.RemoveDuplicateWords(name);
                    break;
                case 2:
                    name = Utils.DecapRecap(name);
                    break;
                case 3:
                    name = Utils.CamelCase(name);
                    break;
                case 4:
                    name = Utils.Un_CamelCase(name);
                    break;
                case 5:
                    name = Utils.RemoveNonAlphaNumeric(name);
                    break;
                case 6:
                    name = Utils.RemoveNonAscii(name);
                    break;
                case 7:
                    name = Utils.RemoveNumbers(name);
                    break;
            }

            if (Tools.RenameViewModel.Instance.IsRemoveSpaces)
            {
                name = Utils.RemoveSpaces(name);
            }
            return name;
        }



    }
}
