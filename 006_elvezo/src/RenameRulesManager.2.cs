/*
 * Holds an ordered list of rename rules and builds a new value for one row by running those rules
 * in sequence. GetNewAttribute starts from an empty string. Source, FreeText and Number rules
 * append to it, while Strip, Case and Replace rules rewrite what has been built so far, so the
 * order of the rules decides the result. Field values come from
 * MainWindowViewModel.getSourceFieldValue, the selection from ResultsViewModel, and the
 * indexed-field settings from RenameViewModel. Rules are added by type and removed or reordered by
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace elvezo;

public class RenameRulesManager
{
    /// <summary>
    /// Holds mixed rule classes. Each entry is cast to RenameBaseRule and then to the concrete
    /// class chosen by its m_enType, so the type tag and the class of an entry must match.
    /// </summary>
    public ArrayList m_bradavanRenameRules;

    public RenameRulesManager()
    {
        m_bradavanRenameRules = new ArrayList();
    }

    public void ClearRules() => m_bradavanRenameRules.Clear();
    
    /// <summary>
    /// Replaces each "[name]" placeholder with the row's value for that field, for example "Take
    /// [title]" with title "Rain" gives "Take Rain". Only names found in the batch-editable fields
    /// count, and "rating" and "tape" are excluded. Unknown names such as "[foo]" stay as literal
    /// text. Text that is empty or lacks either bracket is returned unchanged. Any exception is
    /// caught, and the text is returned with whatever replacements were already made.
    /// </summary>
    public string replaceFreeTextWithFieldValue(string w_strFreeText, SoundViewModel p_clsRowData)
    {
        string strFreeText = w_strFreeText;
        if (w_strFreeText.Equals("") || !w_strFreeText.Contains("[") || !w_strFreeText.Contains("]"))
            return w_strFreeText;

        try
        {
            List<string> bradavanSourceFieldNames = new List<string>();

            // Scans right to left: it finds the last "[", reads up to the next "]", then cuts the
            // text at that "[". A "]" with no "[" before it ends the scan.
            while (strFreeText.Contains("]"))
            {
                // For "a[x]b[y]" the first pass reads "y" and cuts the text to "a[x]b". The second
                // pass reads "x" and cuts it to "a", which has no "]" left, so the scan stops.
                int nPos1 = strFreeText.LastIndexOf("[");
                if (nPos1 < 0)
                    break;
                string strDecode = strFreeText.Substring(nPos1 + 1);
                int nPos2 = strDecode.IndexOf("]");
                // nPos2 of 0 ("[]") or -1 (no "]" after the "[") collects nothing. A name that
                // appears twice is collected twice, but the first Replace already changes every
                // occurrence.
                if (nPos2 > 0)
                {
                    strDecode = strDecode.Substring(0, nPos2);
                    foreach (var item in GeneralDataService.RenameBatchEditableFields)
                    {
                        if (item.Equals("rating") || item.Equals("tape"))
                            continue;

                        if (strDecode.Equals(item))
                        {
                            bradavanSourceFieldNames.Add(strDecode);
                            break;
                        }
                    }
                }

                // Cutting at the "[" lets the next pass find the previous "[" with LastIndexOf.
                strFreeText = strFreeText.Substring(0, nPos1);
            }

            foreach (string strSourceFieldName in bradavanSourceFieldNames)
            {
                String strFindFieldStr = "[" + strSourceFieldName + "]";
                String strValue = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strSourceFieldName);
                // Replace changes every occurrence of the placeholder, not only the one that was
                // scanned.
                w_strFreeText = w_strFreeText.Replace(strFindFieldStr, strValue);
            }
        }
        catch (Exception ex)
        {
        }

        return w_strFreeText;
    }
    
    public void AddRenameRule(RenameSourceRule p_clsRenameSourceRule) => m_bradavanRenameRules.Add(p_clsRenameSourceRule);
    
    public void AddRenameRule(RenameStripRule p_clsRenameStripRule) => m_bradavanRenameRules.Add(p_clsRenameStripRule);
    
    public void AddRenameRule(RenameCaseRule p_clsRenameCaseRule) => m_bradavanRenameRules.Add(p_clsRenameCaseRule);
    
    public void AddRenameRule(RenameReplaceRule p_clsRenameReplaceRule) => m_bradavanRenameRules.Add(p_clsRenameReplaceRule);
    
    public void AddRenameRule(RenameFreeTextRule p_clsRenameFreeTextRule) => m_bradavanRenameRules.Add(p_clsRenameFreeTextRule);
    
    public void AddRenameRule(RenameNumberRule p_clsRenameNumberRule) => m_bradavanRenameRules.Add(p_clsRenameNumberRule);

    public int GetRuleCount() => m_bradavanRenameRules.Count;
    
    /// <summary>
    /// An index outside the list is ignored rather than throwing.
    /// </summary>
    public void RemoveRenameRule(int p_nIdx)
    {
        if (p_nIdx < 0 || p_nIdx >= m_bradavanRenameRules.Count)
            return;

        m_bradavanRenameRules.RemoveAt(p_nIdx);
    }

    /// <summary>
    /// Moves the rule so that it ends up at p_nTargetIdx. Equal indices or any index out of range
    /// do nothing. For [A,B,C,D], moving 3 to 1 inserts D at 1 and removes the old copy, which has
    /// shifted to index 4, giving [A,D,B,C]. Moving 0 to 2 inserts A at 3 and removes index 0,
    /// giving [B,C,A,D].
    /// </summary>
    public void MoveRenameRule(int p_nSourceIdx, int p_nTargetIdx)
    {
        if (p_nSourceIdx == p_nTargetIdx)
            return;

        if (p_nSourceIdx < 0 || p_nTargetIdx < 0 || p_nSourceIdx >= m_bradavanRenameRules.Count || p_nTargetIdx >= m_bradavanRenameRules.Count)
            return;

        if (p_nSourceIdx > p_nTargetIdx)
        {
            m_bradavanRenameRules.Insert(p_nTargetIdx, m_bradavanRenameRules[p_nSourceIdx]);
            m_bradavanRenameRules.RemoveAt(p_nSourceIdx + 1);
        }
        else if (p_nSourceIdx < p_nTargetIdx)
        {
            // Inserting at Count is allowed, so a target at the last index appends the copy before
            // the original is removed.
            m_bradavanRenameRules.Insert(p_nTargetIdx + 1, m_bradavanRenameRules[p_nSourceIdx]);
            m_bradavanRenameRules.RemoveAt(p_nSourceIdx);
        }
    }

    /// <summary>
    /// Maps a removal action to its Utils helper. None, or any value not listed, returns the input
    /// unchanged, and ClearText returns an empty string.
    /// </summary>
    private string RemoveAction(string p_strSource, RemoveActionType p_enRemoveActionType)
    {

        String strResult = p_strSource;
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
    /// Returns an empty string when nothing is selected. Unless isSecret is set, it returns the
    /// message "Not Allowed for HTTP Files:" instead of a name when any selected sound's folder,
    /// decrypted first if it is encrypted, starts with "http". p_nSelRowIdx only matters for Number
    /// rules when p_bMultiSelected is true.
    /// </summary>
    public string GetNewAttribute(SoundViewModel p_clsRowData, bool isSecret = false, int p_nSelRowIdx = 0, bool p_bMultiSelected = false)
    {
        String newValue = "";
        RenameBaseRule clsTargetRule;
        List<SoundViewModel> selectedSounds = ResultsViewModel.Instance.SelectedSounds;
        
        if (selectedSounds == null || selectedSounds.Count == 0)
            return "";

        if (!isSecret)
        {
            // The HTTP check covers the whole selection, not only p_clsRowData.
            for (int i = 0; i < selectedSounds.Count; i++)
            {
                SoundViewModel item = selectedSounds[i];
                String strFilePath = item.folder.ToString();
                bool bEncrypted = Helper.Encryption.IsEncrypt(strFilePath);
                if (bEncrypted)
                    strFilePath = elvezo.Helper.Encryption.Decrypt(strFilePath, MainWindowViewModel.Instance.strUserID);
                if (strFilePath.StartsWith("http"))
                    return "Not Allowed for HTTP Files:";
            }
        }
        String strFileExt = "";
        // The indexed field is picked from FieldList by IdxField. Its current value, strOrgField,
        // later supplies the extension and the value attached in index mode.
        String strIdxField = RenameViewModel.Instance.FieldList[RenameViewModel.Instance.IdxField];
        String strOrgField = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strIdxField);
        bool bOrgFileNameSubSrc = false;

        for (int i = 0; i < m_bradavanRenameRules.Count; ++i)
        {
            clsTargetRule = (RenameBaseRule)m_bradavanRenameRules[i];
            if (clsTargetRule.m_enType == RenameRule.Source)
            {
                RenameSourceRule rule = (RenameSourceRule)m_bradavanRenameRules[i];
                String strFieldName = rule.GetSourceText();

                // When the indexed field is also "filename", the whole file name including its
                // extension replaces everything built so far, and the flag makes the extension get
                // split off later. Otherwise only the base name is appended, so "song.wav" adds
                // "song".
                if (strFieldName.Equals("filename"))
                {
                    String strSource = MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strFieldName);
                    if (strIdxField.Equals("filename"))
                    {
                        newValue = strSource;
                        bOrgFileNameSubSrc = true;
                    }
                    else
                    {
                        newValue += Path.GetFileNameWithoutExtension(strSource);
                    }
                }
                else
                {
                    newValue += MainWindowViewModel.Instance.getSourceFieldValue(p_clsRowData, strFieldName);
                }
            }
            else if (clsTargetRule.m_enType == RenameRule.Strip)
            {
                RenameStripRule rule = (RenameStripRule)m_bradavanRenameRules[i];
                int nCount = rule.GetCharCount();
                TrimActionType enTrimActionType = rule.GetTrimActionType();
                RemoveActionType enRemoveActionType = rule.GetRemoveActionType();
                String strTrim = "";

                // strTrim holds the part that is set aside so the removal action only affects the
                // counted characters. FromHead with count 3 on "abcdef" processes "abc" and then
                // appends "def". FromTail with count 2 processes "ef" and then prepends "abcd". If
                // the length is not greater than the count, the whole value is processed and
                // strTrim stays empty.
                if (nCount != 0 && enTrimActionType != TrimActionType.None)
                {
                    if (enTrimActionType == TrimActionType.FromHead)
                    {
                        if (newValue.Length > nCount)
                        {
                            strTrim = newValue.Substring(nCount);
                            newValue = newValue.Substring(0, nCount);
                        }
                    }
                    else if (enTrimActionType == TrimActionType.FromTail)
                    {
                        if (newValue.Length > nCount)
                        {
                            strTrim = newValue.Substring(0, newValue.Length - nCount);
                            newValue = newValue.Substring(newValue.Length - nCount);
                        }
                    }
                }

                if (enRemoveActionType != RemoveActionType.None)
                {
                    newValue = RemoveAction(newValue, enRemoveActionType);
                }

                if (nCount != 0 && enTrimActionType != TrimActionType.None)
                {
                    if (enTrimActionType == TrimActionType.FromHead)
                    {
                        newValue += strTrim;
                    }
                    else if (enTrimActionType == TrimActionType.FromTail)
                    {
                        newValue = strTrim + newValue;
                    }
                }
            }
            else if (clsTargetRule.m_enType == RenameRule.Case)
            {
                RenameCaseRule rule = (RenameCaseRule)m_bradavanRenameRules[i];
                CaseActionType enCaseActionType = rule.GetCaseActionType();
                if (enCaseActionType != CaseActionType.None)
                {
                    if (enCaseActionType == CaseActionType.DeCapAndReCap)
                    {
                        newValue = Utils.DecapRecap(newValue);
                    }
                    else if (enCaseActionType == CaseActionType.CamelCase)
                    {
                        newValue = Utils.CamelCase(newValue);
                    }
                    else if (enCaseActionType == CaseActionType.UnCamelCase)
                    {
                        newValue = Utils.Un_CamelCase(newValue);
                    }
                    else if (enCaseActionType == CaseActionType.MakeLowercase)
                    {
                        newValue = newValue.ToLower();
                    }
                    else if (enCaseActionType == CaseActionType.MakeUppercase)
                    {
                        newValue = newValue.ToUpper();
                    }
                    else if (enCaseActionType == CaseActionType.MakeTitlecase)
                    {
                        newValue = Utils.MakeTitlecase(newValue);
                    }
                }
            }
            else if (clsTargetRule.m_enType == RenameRule.Replace)
            {
                RenameReplaceRule rule = (RenameReplaceRule)m_bradavanRenameRules[i];
                String strSource = rule.GetSourceStr();
                String strTarget = rule.GetTargetStr();
                bool bCaseSensitive = rule.GetCaseSensitive();
                
                // An empty source string skips the rule, so nothing is inserted between
                // characters.
                if (strSource.Length > 0)
                {
                    if(bCaseSensitive)
                        newValue = Utils.ReplaceString(newValue, strSource, strTarget, StringComparison.Ordinal);
                    else
                        newValue = Utils.ReplaceString(newValue, strSource, strTarget, StringComparison.OrdinalIgnoreCase);
                }
            }
            else if (clsTargetRule.m_enType == RenameRule.FreeText)
            {
                RenameFreeTextRule rule = (RenameFreeTextRule)m_bradavanRenameRules[i];
                String strFreeText = rule.GetFreeText();

                // Placeholders are resolved against the current row, so each row can get different
                // text.
                strFreeText = replaceFreeTextWithFieldValue(strFreeText, p_clsRowData);

                newValue += strFreeText;
            }
            else if (clsTargetRule.m_enType == RenameRule.Number)
            {
                RenameNumberRule rule = (RenameNumberRule)m_bradavanRenameRules[i];
                String strPostText = rule.GetPostText();
                String strPreText = rule.GetPreText();
                int nStartNum = rule.GetStartNum();
                int nMinDigits = rule.GetMinDigits();
                String strFormat = "";

                // Builds one "0" per minimum digit, so 4 digits format 7 as "0007". An empty
                // format pads nothing, and numbers longer than the minimum are never cut.
                for (int k = 0; k < nMinDigits; ++k)
                {
                    strFormat += "0";
                }

                // A single selection always uses StartNum. With several rows selected, the row
                // index is added to it, so each row gets its own number.
                if (!p_bMultiSelected)
                {
                    newValue += string.Format("{0}{1}{2}", strPreText,
                        nStartNum.ToString(strFormat), strPostText);
                }
                else
                {
                    newValue += string.Format("{0}{1}{2}", strPreText,
                        (nStartNum + p_nSelRowIdx).ToString(strFormat), strPostText);
                }
            }
        }

        // For a filename index, the extension comes from the built value when a filename source
        // copied the full name, and otherwise from the original file name. The original value is
        // then reduced to its base name. Original "take.wav" with rules that yield "New" gives
        // extension ".wav".
        if (strIdxField.Equals("filename"))
        {
            if (bOrgFileNameSubSrc)
            {
                strFileExt = Path.GetExtension(newValue);
                newValue = Path.GetFileNameWithoutExtension(newValue);
            }
            else
            {
                strFileExt = Path.GetExtension(strOrgField);
            }

            strOrgField = Path.GetFileNameWithoutExtension(strOrgField);
        }

        // Add Selected Index
        if (RenameViewModel.Instance.IdxMode > 0)
        {
            String strSepStr = "";

            int nSep = RenameViewModel.Instance.IdxSep;
            if (nSep == 1)
                strSepStr = "-";
            else if (nSep == 2)
                strSepStr = "_";
            else if (nSep == 3)
                strSepStr = " ";

            if (RenameViewModel.Instance.IdxMode == 1)
                newValue = newValue + strSepStr + strOrgField;
            else
                newValue = strOrgField + strSepStr + newValue;
        }

        // The extension is appended last so that it follows any attached original value. It is
        // empty when the indexed field is not "filename".
        newValue += strFileExt;

        return newValue;
    }

}
