/*
 * Keeps an ordered list of rename rules and turns them into a new value for one field of a sound
 * row. GetNewAttribute reads the target field, mode and separator from RenameViewModel, then walks
 * the rules in list order to build a result string. Source and FreeText rules append to the
 * result, Strip, Case and Replace rules rewrite what has been built so far, and Number rules
 * append a counter. The result is then joined to the original value if the mode asks for it, and a
 * filename's extension is re-attached. Rule order therefore decides the outcome, and the add,
 * remove and move methods are what change it. Nothing is renamed here; only the new string is
 * returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace elvezo
{
    public class RenameRulesManager
    {
        /// <summary>
        /// Holds instances of the six rule classes in an untyped ArrayList, so GetNewAttribute
        /// casts each entry according to its m_enType.
        /// </summary>
        public ArrayList m_bradavanRenameRules;

        public RenameRulesManager()
        {
            m_bradavanRenameRules = new ArrayList();
        }

        public void ClearRules()
        {
            m_bradavanRenameRules.Clear();
        }

        /// <summary>
        /// Text that is empty or lacks "[" or "]" comes back unchanged. Field names are collected
        /// by scanning from the end backwards. A bracketed name is kept only if it matches a
        /// batch-editable field other than "rating" or "tape". For example, if title and artist are
        /// editable fields, "Take [title]-[artist]" collects artist, then title, and both are
        /// replaced. An unknown name such as "[foo]" stays in the text literally.
        /// </summary>
        public string replaceFreeTextWithFieldValue(string w_strFreeText, SoundViewModel p_clsRowData)
        {
            string strRemaining = w_strFreeText;

            if (w_strFreeText.Equals("") || !w_strFreeText.Contains("[") || !w_strFreeText.Contains("]"))
            {
                return w_strFreeText;
            }

            try
            {
                List<string> bradavanFields = new List<string>();

                // collect the field names written in brackets, from the end backwards
                while (strRemaining.Contains("]"))
                {
                    // A "]" with no "[" before it is left as it is, and the scan stops there.
                    int nOpenIdx = strRemaining.LastIndexOf("[");
                    if (nOpenIdx < 0)
                    {
                        break;
                    }
                    string strField = strRemaining.Substring(nOpenIdx + 1);
                    int nCloseIdx = strField.IndexOf("]");
                    // nCloseIdx > 0 skips empty brackets "[]" as well as a "[" that has no "]"
                    // after it.
                    if (nCloseIdx > 0)
                    {
                        strField = strField.Substring(0, nCloseIdx);
                        foreach (string strEditableField in GeneralDataService.RenameBatchEditableFields)
                        {
                            if (!strEditableField.Equals("rating") && !strEditableField.Equals("tape") && strField.Equals(strEditableField))
                            {
                                bradavanFields.Add(strField);
                                break;
                            }
                        }
                    }
                    // Cutting the text at the "[" just used makes it strictly shorter on every
                    // pass, so the loop ends and the next pass sees only earlier text.
                    strRemaining = strRemaining.Substring(0, nOpenIdx);
                }

                // replace each field placeholder with the row's value
                foreach (string strField in bradavanFields)
                {
                    // Replace changes every occurrence, so a field written twice is filled both
                    // times; if the name was collected twice, the second replace finds nothing
                    // left to change.
                    string strPlaceholder = "[" + strField + "]";
                    string strValue = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strField);
                    w_strFreeText = w_strFreeText.Replace(strPlaceholder, strValue);
                }
            }
            catch (Exception)
            {
            }

            // If getSourceFieldValue throws partway through, the placeholders already filled stay
            // filled in the returned text.
            return w_strFreeText;
        }

        /// <summary>
        /// All six overloads append at the end of the list, so rules run in the order they were
        /// added.
        /// </summary>
        public void AddRenameRule(RenameSourceRule p_clsRenameSourceRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameSourceRule);
        }

        public void AddRenameRule(RenameStripRule p_clsRenameStripRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameStripRule);
        }

        public void AddRenameRule(RenameCaseRule p_clsRenameCaseRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameCaseRule);
        }

        public void AddRenameRule(RenameReplaceRule p_clsRenameReplaceRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameReplaceRule);
        }

        public void AddRenameRule(RenameFreeTextRule p_clsRenameFreeTextRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameFreeTextRule);
        }

        public void AddRenameRule(RenameNumberRule p_clsRenameNumberRule)
        {
            m_bradavanRenameRules.Add(p_clsRenameNumberRule);
        }

        public int GetRuleCount()
        {
            return m_bradavanRenameRules.Count;
        }

        /// <summary>
        /// An index outside the list is ignored rather than throwing.
        /// </summary>
        public void RemoveRenameRule(int p_nIdx)
        {
            if (p_nIdx < 0 || p_nIdx >= m_bradavanRenameRules.Count)
            {
                return;
            }

            m_bradavanRenameRules.RemoveAt(p_nIdx);
        }

        /// <summary>
        /// Moves one rule so that it ends up at p_nTargetIdx. Moving up, [A,B,C,D] with 3 to 1
        /// inserts D at 1, giving [A,D,B,C,D], then removes index 4, giving [A,D,B,C]. Moving down,
        /// 0 to 2 inserts A at 3, giving [A,B,C,A,D], then removes index 0, giving [B,C,A,D]. Equal
        /// or out-of-range indexes change nothing.
        /// </summary>
        public void MoveRenameRule(int p_nSourceIdx, int p_nTargetIdx)
        {
            if (p_nSourceIdx == p_nTargetIdx)
            {
                return;
            }

            if (p_nSourceIdx < 0 || p_nTargetIdx < 0 || p_nSourceIdx >= m_bradavanRenameRules.Count || p_nTargetIdx >= m_bradavanRenameRules.Count)
            {
                return;
            }

            if (p_nSourceIdx > p_nTargetIdx)
            {
                m_bradavanRenameRules.Insert(p_nTargetIdx, m_bradavanRenameRules[p_nSourceIdx]);
                // The insert shifted the original entry one place right, hence the +1.
                m_bradavanRenameRules.RemoveAt(p_nSourceIdx + 1);
                return;
            }

            // Inserting after the target means that removing the earlier source entry shifts the
            // copy back onto p_nTargetIdx.
            m_bradavanRenameRules.Insert(p_nTargetIdx + 1, m_bradavanRenameRules[p_nSourceIdx]);
            m_bradavanRenameRules.RemoveAt(p_nSourceIdx);
        }

        /// <summary>
        /// Maps each RemoveActionType to a Utils helper, and ClearText empties the text. None, or
        /// any value not listed, returns the input unchanged.
        /// </summary>
        private string RemoveAction(string p_strSource, RemoveActionType p_enRemoveActionType)
        {
            string strResult = p_strSource;

            switch (p_enRemoveActionType)
            {
                case RemoveActionType.AllSpaces:
                    strResult = Utils.RemoveSpaces(strResult);
                    break;

                case RemoveActionType.DuplicateWords:
                    strResult = Utils.RemoveDuplicateWords(strResult);
                    break;

                case RemoveActionType.DeCapAndReCap:
                    strResult = Utils.DecapRecap(strResult);
                    break;

                case RemoveActionType.NonAlphaNumeric:
                    strResult = Utils.RemoveNonAlphaNumeric(strResult);
                    break;

                case RemoveActionType.NonAsciiChars:
                    strResult = Utils.RemoveNonAscii(strResult);
                    break;

                case RemoveActionType.NumbersOnly:
                    strResult = Utils.RemoveNumbers(strResult);
                    break;

                case RemoveActionType.TrimSpacesAtHeadTail:
                    strResult = Utils.TrimSpacesAtHeadTail(strResult);
                    break;

                case RemoveActionType.ClearText:
                    strResult = "";
                    break;
            }

            return strResult;
        }

        /// <summary>
        /// Returns "" when no sounds are selected. Unless isSecret is set, it returns the message
        /// "Not Allowed for HTTP Files:" in place of a value when any selected sound, not only
        /// p_clsRowData, has an http folder. p_nSelRowIdx and p_bMultiSelected are used only by
        /// Number rules.
        /// </summary>
        public string GetNewAttribute(SoundViewModel p_clsRowData, bool isSecret = false, int p_nSelRowIdx = 0, bool p_bMultiSelected = false)
        {
            string strResult = "";
            RenameBaseRule clsRule;

            List<SoundViewModel> bradavanSelected = ResultsViewModel.Instance.SelectedSounds;
            if (bradavanSelected == null || bradavanSelected.Count == 0)
            {
                return "";
            }

            // web files can't be renamed
            if (!isSecret)
            {
                for (int i = 0; i < bradavanSelected.Count; i++)
                {
                    string strFolder = bradavanSelected[i].folder.ToString();
                    // Folders may be stored encrypted and are decrypted with the current user's id
                    // before the prefix test; the "http" prefix also matches "https".
                    if (Encryption.IsEncrypt(strFolder))
                    {
                        strFolder = Encryption.Decrypt(strFolder, MainWindowViewModel.Instance.strUserID);
                    }
                    if (strFolder.StartsWith("http"))
                    {
                        return "Not Allowed for HTTP Files:";
                    }
                }
            }

            string strExtension = "";
            // The target field is the one picked by IdxField in the rename view; strOriginal holds
            // its current value and is used later for the extension and for the append and prepend
            // modes.
            string strTargetField = RenameViewModel.Instance.FieldList[RenameViewModel.Instance.IdxField];
            string strOriginal = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strTargetField);
            bool bFullFilename = false;

            for (int k = 0; k < m_bradavanRenameRules.Count; k++)
            {
                clsRule = (RenameBaseRule)m_bradavanRenameRules[k];

                if (clsRule.m_enType == RenameRule.Source)
                {
                    string strSource = ((RenameSourceRule)m_bradavanRenameRules[k]).GetSourceText();
                    // When the target is the filename, this replaces anything earlier rules built,
                    // and its extension is kept apart, so the later rules act on the name only. For
                    // any other target, only the name without its extension is appended.
                    if (strSource.Equals("filename"))
                    {
                        string strFilename = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strSource);
                        if (strTargetField.Equals("filename"))
                        {
                            strExtension = Path.GetExtension(strFilename);
                            strResult = Path.GetFileNameWithoutExtension(strFilename);
                            bFullFilename = true;
                        }
                        else
                        {
                            strResult += Path.GetFileNameWithoutExtension(strFilename);
                        }
                    }
                    else
                    {
                        strResult += MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strSource);
                    }
                }
                else if (clsRule.m_enType == RenameRule.Strip)
                {
                    RenameStripRule clsStripRule = (RenameStripRule)m_bradavanRenameRules[k];
                    int nCharCount = clsStripRule.GetCharCount();
                    TrimActionType enTrim = clsStripRule.GetTrimActionType();
                    RemoveActionType enRemove = clsStripRule.GetRemoveActionType();
                    string strRest = "";

                    // only the trimmed part gets the remove action
                    if (nCharCount != 0 && enTrim != TrimActionType.None)
                    {
                        // The part counted from the chosen side gets the remove action, and the
                        // rest is put back unchanged. FromHead 3 on "a b cdef" with AllSpaces:
                        // part "a b" becomes "ab", then "cdef" is re-added, giving "abcdef".
                        // FromTail 3 on "abc d e": rest is "abc " and part "d e" becomes "de",
                        // giving "abc de". Text no longer than the count is not split, so the
                        // whole text gets the action.
                        if (enTrim == TrimActionType.FromHead)
                        {
                            if (strResult.Length > nCharCount)
                            {
                                strRest = strResult.Substring(nCharCount);
                                strResult = strResult.Substring(0, nCharCount);
                            }
                        }
                        else if (enTrim == TrimActionType.FromTail && strResult.Length > nCharCount)
                        {
                            strRest = strResult.Substring(0, strResult.Length - nCharCount);
                            strResult = strResult.Substring(strResult.Length - nCharCount);
                        }
                    }

                    if (enRemove != RemoveActionType.None)
                    {
                        strResult = RemoveAction(strResult, enRemove);
                    }

                    if (nCharCount != 0 && enTrim != TrimActionType.None)
                    {
                        if (enTrim == TrimActionType.FromHead)
                        {
                            strResult += strRest;
                        }
                        else if (enTrim == TrimActionType.FromTail)
                        {
                            strResult = strRest + strResult;
                        }
                    }
                }
                else if (clsRule.m_enType == RenameRule.Case)
                {
                    // ToLower and ToUpper follow the current culture; the other transforms are
                    // delegated to Utils.
                    CaseActionType enCase = ((RenameCaseRule)m_bradavanRenameRules[k]).GetCaseActionType();
                    if (enCase != CaseActionType.None)
                    {
                        if (enCase == CaseActionType.DeCapAndReCap)
                        {
                            strResult = Utils.DecapRecap(strResult);
                        }
                        else if (enCase == CaseActionType.CamelCase)
                        {
                            strResult = Utils.CamelCase(strResult);
                        }
                        else if (enCase == CaseActionType.UnCamelCase)
                        {
                            strResult = Utils.Un_CamelCase(strResult);
                        }
                        else if (enCase == CaseActionType.MakeLowercase)
                        {
                            strResult = strResult.ToLower();
                        }
                        else if (enCase == CaseActionType.MakeUppercase)
                        {
                            strResult = strResult.ToUpper();
                        }
                        else if (enCase == CaseActionType.MakeTitlecase)
                        {
                            strResult = Utils.MakeTitlecase(strResult);
                        }
                    }
                }
                else if (clsRule.m_enType == RenameRule.Replace)
                {
                    RenameReplaceRule clsReplaceRule = (RenameReplaceRule)m_bradavanRenameRules[k];
                    string strFind = clsReplaceRule.GetSourceStr();
                    string strReplace = clsReplaceRule.GetTargetStr();
                    bool bCaseSensitive = clsReplaceRule.GetCaseSensitive();

                    // An empty find string skips the step; the flag only chooses between Ordinal
                    // and OrdinalIgnoreCase comparison.
                    if (strFind.Length > 0)
                    {
                        if (bCaseSensitive)
                        {
                            strResult = Utils.ReplaceString(strResult, strFind, strReplace, StringComparison.Ordinal);
                        }
                        else
                        {
                            strResult = Utils.ReplaceString(strResult, strFind, strReplace, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                else if (clsRule.m_enType == RenameRule.FreeText)
                {
                    // Placeholders are expanded per call, so each row gets its own field values in
                    // the same free text.
                    string strFreeText = ((RenameFreeTextRule)m_bradavanRenameRules[k]).GetFreeText();
                    strFreeText = replaceFreeTextWithFieldValue(strFreeText, p_clsRowData);
                    strResult += strFreeText;
                }
                else if (clsRule.m_enType == RenameRule.Number)
                {
                    RenameNumberRule clsNumberRule = (RenameNumberRule)m_bradavanRenameRules[k];
                    string strPost = clsNumberRule.GetPostText();
                    string strPre = clsNumberRule.GetPreText();
                    int nStartNum = clsNumberRule.GetStartNum();
                    int nMinDigits = clsNumberRule.GetMinDigits();

                    // strFormat is nMinDigits zeros, so 3 gives "000": 7 formats as "007", and
                    // 1234 stays "1234" because the width is a minimum. With 0 digits the empty
                    // format gives plain "7".
                    string strFormat = "";
                    for (int i = 0; i < nMinDigits; i++)
                    {
                        strFormat += "0";
                    }

                    // With a multi-selection, each row's index is added to the start, so start 1
                    // over rows 0, 1 and 2 gives 1, 2 and 3; a single row always gets the start
                    // number itself.
                    if (!p_bMultiSelected)
                    {
                        strResult += string.Format("{0}{1}{2}", strPre, nStartNum.ToString(strFormat), strPost);
                    }
                    else
                    {
                        strResult += string.Format("{0}{1}{2}", strPre, (nStartNum + p_nSelRowIdx).ToString(strFormat), strPost);
                    }
                }
            }

            // keep the extension of a filename
            if (strTargetField.Equals("filename"))
            {
                // For filename targets, the original loses its extension here, and the extension
                // is appended at the very end. It was taken from the filename source when one was
                // used, otherwise it comes from the original. For example, original "door.wav" and
                // result "Slam" give "Slam.wav".
                if (!bFullFilename)
                {
                    // Without a filename Source rule, the extension is taken from the original
                    // name, so original "door.wav" and result "Slam" end as "Slam.wav".
                    strExtension = Path.GetExtension(strOriginal);
                }
                strOriginal = Path.GetFileNameWithoutExtension(strOriginal);
            }

            // append or prepend to the original value
            if (RenameViewModel.Instance.IdxMode > 0)
            {
                string strSeparator = "";
                // Separator index 1 gives "-", 2 gives "_" and 3 gives a space; any other index
                // joins the two parts with nothing between them.
                int nSepIdx = RenameViewModel.Instance.IdxSep;
                if (nSepIdx == 1)
                {
                    strSeparator = "-";
                }
                else if (nSepIdx == 2)
                {
                    strSeparator = "_";
                }
                else if (nSepIdx == 3)
                {
                    strSeparator = " ";
                }

                // Mode 0 uses the rule result alone, mode 1 puts the result before the original,
                // and any higher mode puts it after. Example: result "Slam", original "door", mode
                // 2 and separator 2 give "door_Slam".
                if (RenameViewModel.Instance.IdxMode == 1)
                {
                    strResult = strResult + strSeparator + strOriginal;
                }
                else
                {
                    strResult = strOriginal + strSeparator + strResult;
                }
            }

            // strExtension stays empty unless the target is the filename; it is added last, so it
            // follows the joined original too, as in "door_Slam.wav".
            strResult += strExtension;

            return strResult;
        }
    }
}
