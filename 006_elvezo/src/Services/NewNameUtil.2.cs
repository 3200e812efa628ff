/*
 * Builds output file names for tags from the rename tool settings, the tag's flags and the main
 * window state. CreateName is the main path: it picks a base name through TargetNaming, adds a
 * track or speaker label, applies the rename rules (RenameRemove and the batch rule), fits the
 * name to the chosen and total length limits, and then appends markers and the extension.
 * GetPrePost and GetMaxFileLength write the static fields sPre, sPost and maxlength, which
 * CreateName reads afterwards, so those calls must come first. CreateUniqueFilename then turns the
 * finished path into one that does not collide with an existing file.
 */
using System;
using elvezo.Helper;
using System.IO;
using System.Collections.Generic;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels;

namespace elvezo.Services
{
    public static class NewNameUtil
    {
        /// <summary>
        /// Set by GetMaxFileLength from the rename tool's length choice. An index with no matching
        /// case leaves the previous value in place.
        /// </summary>
        public static int maxlength;
        /// <summary>
        /// Prefix and suffix strings shared by CreateName and RenameDescription. GetPrePost
        /// overwrites both on every call.
        /// </summary>
        public static string sPre = "";
        public static string sPost = "";

        /// <summary>
        /// Builds the prefix as PreText plus a separator and the suffix as a separator plus
        /// PostText. Separator index 0 gives nothing, 1 a dash, 2 an underscore and 3 a space. For
        /// example, PreText "Take" with IdxPre 2 gives "Take_". When the rename tool is off, both
        /// strings are cleared.
        /// </summary>
        public static void GetPrePost()
        {
            if (elvezo.ViewModels.Tools.RenameViewModel.Instance.IsEnabled)
            {
                int _iPre = elvezo.ViewModels.Tools.RenameViewModel.Instance.IdxPre;
                int _iPost = elvezo.ViewModels.Tools.RenameViewModel.Instance.IdxPost;
                string s1 = "";
                string s2 = "";

                switch (_iPre)
                {
                    case 0:
                        s1 = "";
                        break;
                    case 1:
                        s1 = "-";
                        break;
                    case 2:
                        s1 = "_";
                        break;
                    case 3:
                        s1 = " ";
                        break;
                }
                switch (_iPost)
                {
                    case 0:
                        s2 = "";
                        break;
                    case 1:
                        s2 = "-";
                        break;
                    case 2:
                        s2 = "_";
                        break;
                    case 3:
                        s2 = " ";
                        break;
                }

                sPre = elvezo.ViewModels.Tools.RenameViewModel.Instance.PreText + s1;
                sPost = s2 + elvezo.ViewModels.Tools.RenameViewModel.Instance.PostText;

                // A one-character result is dropped. With an empty PreText and IdxPre 1, sPre
                // would be just "-", and it becomes "" so the name does not start with a bare
                // separator.
                if (sPre.Length == 1)
                {
                    sPre = "";
                }
                if (sPost.Length == 1)
                {
                    sPost = "";
                }
                return;
            }
            sPre = "";
            sPost = "";
        }

        /// <summary>
        /// Maps the length index to a character limit: 0 to 246, 1 to 31, 2 to 64, 3 to 128 and 4
        /// to 180.
        /// </summary>
        private static void GetMaxFileLength()
        {
            switch (elvezo.ViewModels.Tools.RenameViewModel.Instance.IdxMaxFilenameLength)
            {
                case 0:
                    maxlength = 246;
                    return;
                case 1:
                    maxlength = 31;
                    return;
                case 2:
                    maxlength = 64;
                    return;
                case 3:
                    maxlength = 128;
                    return;
                case 4:
                    maxlength = 180;
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns a file name with its extension. The name is built as prefix + name + suffix +
        /// range, then the processing, reverse, channel and pitch markers are added, then ".wav" or
        /// ".flac". pathLength is the length of the target directory and is used only for the
        /// total-length budget. bCopyTag makes the pitch and range apply even when several items
        /// are selected.
        /// </summary>
        public static string CreateName(TagModel tag, int pathLength, bool bCopyTag)
        {
            string sFilenameWithExt = tag.sFilename;
            string sDescription = tag.description;

            double start = tag.startSec;
            double end = tag.endSec;
            int extractedChan = tag.extractedChanNum;
            // Either kind of mono mix counts as summed and receives the ".M" marker later on.
            bool isSummedorM = tag.isSummed2Mono || tag.isDMixMono;
            int isSoloed = tag.solo;
            bool isExtracted = tag.isExtracted;
            bool isReversed = tag.isReversed;
            bool isSplitandExtracted = tag.isSplitFiles;
            bool isStereo = tag.isDMixStereo;

            string sPitch = "0";
            string sRange = "";

            // Pitch and time range go into the name only for a single selection or a tag copy.
            // Otherwise sPitch stays "0" and sRange stays empty, so neither adds any length.
            if (elvezo.ViewModels.MainWindowViewModel.Instance.isSingleSelected() | bCopyTag == true)
            {
                sPitch = elvezo.ViewModels.MainWindowViewModel.Instance.PitchSliderRatio();

                // Both -1 and both 0 mean no range, so no "(start-end)" part is added.
                if (start == -1 && end == -1)
                {
                    sRange = "";
                }
                else if (start == 0 && end == 0)
                {
                    sRange = "";
                }
                else
                {
                    bool isSpotWithHandles = elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;
                    bool bIsNeverAppend = (elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles == 0);
                    bool bIsSpotting = MainWindowViewModel.Instance.IsSpotting;

                    if (isSpotWithHandles && bIsNeverAppend && bIsSpotting)
                    {
                        sRange = "";
                    }
                    else
                    {
                        // The seconds are formatted as plain doubles. For example, start 1.5 and
                        // end 3 give " (1.5-3)".
                        sRange = string.Format(" ({0}-{1})", start, end);
                    }
                }
            }

            string filenameWithoutExt = Path.GetFileNameWithoutExtension(sFilenameWithExt);
            string nameToUse = TargetNaming(filenameWithoutExt, sDescription);
            if (elvezo.ViewModels.Tools.RenameViewModel.Instance.IsEnabled)
            {
                nameToUse = Utils.StripIllegals(nameToUse);

                // Split-extension text is stripped only for split files that are also extracted,
                // soloed or summed, because those files get their own channel marker later.
                if (isSplitandExtracted && (isExtracted || isSoloed != 0 || isSummedorM))
                {
                    nameToUse = Utils.StripSplitExtensions(nameToUse);
                }
            }
            try
            {
                // Track or speaker labels apply only to extracted or soloed channels. A named
                // track wins over the speaker order. The speaker order is 1-based: solo 2 takes
                // entry [1], and an extracted channel is looked up only when the list is long
                // enough. Any exception here is logged, and the name built so far is kept.
                if (isExtracted || isSoloed != 0)
                {
                    string trackNameText = "";
                    trackNameText = MainWindowViewModel.Instance.GetTrackName(extractedChan, false);
                    if (trackNameText != "")
                    {
                        nameToUse = string.Format("{0} ({1})", nameToUse, trackNameText);
                    }
                    else
                    {
                        List<string> speakerOrder = Utils.GetSpeakerOrder();
                        if (speakerOrder != null)
                        {
                            if (isSoloed > 0)
                            {
                                nameToUse = string.Format("{0} ({1})", nameToUse, speakerOrder[isSoloed - 1].Trim());
                            }
                            else if (speakerOrder != null && speakerOrder.Count > extractedChan - 1)
                            {
                                nameToUse = string.Format("{0} ({1})", nameToUse, speakerOrder[extractedChan - 1].Trim());
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("CreateName Error: " + ex.Message);
                elvezo.Helper.Utils.DeepLogWrite("CreateName Error: " + ex.Message);
            }

            // Must run before the length checks below, because the prefix and suffix lengths count
            // toward the total budget.
            GetPrePost();

            if (elvezo.ViewModels.Tools.RenameViewModel.Instance.IsEnabled)
            {
                nameToUse = Utils.ReplaceWithThis(nameToUse, elvezo.ViewModels.Tools.RenameViewModel.Instance.ReplaceText, elvezo.ViewModels.Tools.RenameViewModel.Instance.WithText);
                nameToUse = RenameRemove(nameToUse);
                nameToUse = ViewModels.Tools.RenameViewModel.Instance.ApplyBatchRule(nameToUse);
            }

            GetMaxFileLength();
            // Limits the name plus range to maxlength. For example, a 40-character name with the
            // 8-character range " (1.5-3)" and maxlength 31 is cut to 23 characters, so the two
            // together make 31.
            if (nameToUse.Length + sRange.Length > maxlength)
            {
                nameToUse = nameToUse.Substring(0, maxlength - sRange.Length);
            }

            if (MainWindowViewModel.Instance.IsSpotting)
            {
                nameToUse = Utils.RemoveDiacritics(nameToUse);
            }

            // Estimates the full path length. The 2 covers the separators, then 5 is added for
            // processing, 4 for reverse, 10 for pitch, 2 plus the digit count for a channel
            // number, 2 for mono and 3 for stereo. These follow the same order of choices as the
            // markers appended further down.
            int filename_length = pathLength + 2 + nameToUse.Length + sRange.Length + sPre.Length + sPost.Length;
            if (!Utils.IsVSTEmpty(true))
            {
                filename_length += 5;
            }
            if (isReversed)
            {
                filename_length += 4;
            }
            if (sPitch != "0")
            {
                filename_length += 10;
            }

            if (extractedChan > 0)
            {
                filename_length = filename_length + 2 + extractedChan.ToString().Length;
            }
            else if (isSoloed != 0)
            {
                filename_length = filename_length + 2 + isSoloed.ToString().Length;
            }
            else if (isSummedorM)
            {
                filename_length += 2;
            }
            else if (isStereo)
            {
                filename_length += 3;
            }
            // When the estimate goes past 254, chars are trimmed from the end of the name to bring
            // it to 250. For example, a path of 200 with a 60-character name gives 262, so 12
            // chars are cut and the name becomes 48 characters. Math.Max stops the cut from going
            // below an empty name.
            if (filename_length > 254)
            {
                int overbyte = filename_length - 250;
                nameToUse = nameToUse.Remove(Math.Max(0, nameToUse.Length - overbyte));
            }

            // The range is placed after the suffix, so prefix and suffix wrap only the name.
            nameToUse = sPre + nameToUse + sPost + sRange;

            if (ViewModels.Tools.RenameViewModel.Instance.IsStripPCIllegalsActive && ViewModels.Tools.RenameViewModel.Instance.IsStripPCIllegals)
            {
                nameToUse = Utils.StripIllegalsForMAC(nameToUse);
            }

            // Markers are added after the length checks: "_Prcs" when a VST is set, "_Rvrs" only
            // if it is not already present, then exactly one of the channel, mono or stereo
            // markers.
            if (!Utils.IsVSTEmpty(true))
            {
                nameToUse += "_Prcs";
            }
            if (isReversed && !nameToUse.Contains("_Rvrs"))
            {
                nameToUse += "_Rvrs";
            }

            if (extractedChan > 0)
            {
                nameToUse = nameToUse + ".A" + extractedChan.ToString();
            }
            else if (isSoloed != 0)
            {
                nameToUse = nameToUse + ".A" + isSoloed.ToString();
            }
            else if (isSummedorM)
            {
                nameToUse += ".M";
            }
            else if (isStereo)
            {
                nameToUse += ".ST";
            }

            if (sPitch != "0")
            {
                nameToUse += sPitch;
            }

            // The extension is ".flac" only while transferring with a file format index other than
            // 0. Every other case gets ".wav".
            if (MainWindowViewModel.Instance.IsTransfering)
            {
                if (elvezo.ViewModels.Options.TransferOptionViewModel.Instance.IdxFileFormat == 0)
                {
                    nameToUse += ".wav";
                }
                else
                {
                    nameToUse += ".flac";
                }
            }
            else
            {
                nameToUse += ".wav";
            }

            return nameToUse;
        }

        /// <summary>
        /// Returns a path that does not exist yet and sets isFilenameDuplicated when the input path
        /// was already taken.
        /// </summary>
        public static string CreateUniqueFilename(string filepath, int iSoloed, bool bIsAnyChannelMuted, out bool isFilenameDuplicated)
        {
            isFilenameDuplicated = false;

            // With unique names turned off, no VST, nothing soloed and nothing muted, the path is
            // returned as given, even if that file already exists.
            if (!elvezo.Models.elvezoOptions.Instance.TransfersOption.IsCreateUniqueFilenames
                && Utils.IsVSTEmpty(true)
                && (iSoloed == 0)
                && !bIsAnyChannelMuted)
            {
                return filepath;
            }
            if (File.Exists(filepath))
            {
                isFilenameDuplicated = true;
                string dir = Path.GetDirectoryName(filepath);
                string nameWithoutExt = Path.GetFileNameWithoutExtension(filepath);
                string extension = Path.GetExtension(filepath);
                int counter = 1;

                // If the path already ends in " (n).ext", counting continues from n. For example,
                // an existing "Kick (3).wav" is followed by "Kick (4).wav". A plain "Kick.wav"
                // starts with counter 1, so the first try is "Kick (2).wav".
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(filepath, @"(.+) \((\d+)\)\.\w+");
                if (match.Success)
                {
                    nameWithoutExt = match.Groups[1].Value;
                    counter = int.Parse(match.Groups[2].Value);
                }

                // Increments until a free name is found, which means each pass makes one
                // file-system check.
                do
                {
                    counter++;
                    filepath = Path.Combine(dir, $"{nameWithoutExt} ({counter}){extension}");
                }
                while (File.Exists(filepath));
            }
            return filepath;
        }

        /// <summary>
        /// Applies the illegal-character stripping and the replace step even when the rename tool
        /// is off. The prefix, suffix and remove rules take effect only when it is on, because
        /// GetPrePost clears sPre and sPost and RenameRemove returns its input unchanged in that
        /// case.
        /// </summary>
        public static string RenameDescription(string desc)
        {
            desc = Utils.StripIllegals(desc);
            GetPrePost();
            desc = Utils.ReplaceWithThis(desc, elvezo.ViewModels.Tools.RenameViewModel.Instance.ReplaceText, elvezo.ViewModels.Tools.RenameViewModel.Instance.WithText);
            desc = RenameRemove(desc);
            desc = sPre + desc + sPost;
            return desc;
        }

        /// <summary>
        /// IdxBase selects the base name: 0 uses the file name, 1 the description, 2 "file -
        /// description" and 3 "description - file". Any other index keeps the file name.
        /// </summary>
        private static string TargetNaming(string name, string sDescription)
        {
            switch (elvezo.ViewModels.Tools.RenameViewModel.Instance.IdxBase)
            {
                case 1:
                    name = sDescription;
                    break;
                case 2:
                    // Names that differ only by case are treated as equal, so "kick01" with the
                    // description "Kick01" gives just "Kick01" instead of repeating it.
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
                    return name;
            }
            return name;
        }

        /// <summary>
        /// Applies the one transform chosen by IdxRemove (indexes 1 to 7), then removes spaces if
        /// that option is set. Index 0 applies no transform.
        /// </summary>
        public static string RenameRemove(string name)
        {
            if (!elvezo.ViewModels.Tools.RenameViewModel.Instance.IsEnabled)
            {
                return name;
            }
            switch (elvezo.ViewModels.Tools.RenameViewModel.Instance.IdxRemove)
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
            if (elvezo.ViewModels.Tools.RenameViewModel.Instance.IsRemoveSpaces)
            {
                name = Utils.RemoveSpaces(name);
            }
            return name;
        }
    }
}
