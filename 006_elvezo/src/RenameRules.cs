/*
 * Six rule classes, each holding the settings for one step of a rename. Each constructor tags
 * m_enType with its RenameRule value and sets neutral defaults: empty strings, None actions and
 * zero numbers. RenameRulesManager keeps the rules in order and reads m_enType to decide which
 * class to cast to and how to apply the rule. The setters store values without any checks.
 */
namespace elvezo
{
    /// <summary>
    /// Source step: m_strSourceText names the row field whose value is appended to the result; the
    /// manager treats "filename" specially, handling the extension apart from the name.
    /// </summary>
    public class RenameSourceRule : RenameBaseRule
    {
        private string m_strSourceText;

        public RenameSourceRule()
        {
            m_enType = RenameRule.Source;
            m_strSourceText = "";
        }

        public void SetSourceText(string p_strSourceText)
        {
            m_strSourceText = p_strSourceText;
        }

        public string GetSourceText()
        {
            return m_strSourceText;
        }
    }

    /// <summary>
    /// Strip step: the char count and trim side choose which part of the result the remove action
    /// works on. A count of 0 or trim None applies the action to the whole text, and remove None
    /// leaves the text unchanged.
    /// </summary>
    public class RenameStripRule : RenameBaseRule
    {
        private RemoveActionType m_enRemoveActionType;
        private TrimActionType m_enTrimActionType;
        private int m_nCharCount;

        public RenameStripRule()
        {
            m_enType = RenameRule.Strip;
            m_enRemoveActionType = RemoveActionType.None;
            m_enTrimActionType = TrimActionType.None;
            m_nCharCount = 0;
        }

        public void SetRemoveActionType(RemoveActionType p_enRemoveActionType)
        {
            m_enRemoveActionType = p_enRemoveActionType;
        }

        public void SetTrimActionType(TrimActionType p_enTrimActionType)
        {
            m_enTrimActionType = p_enTrimActionType;
        }

        public void SetCharCount(int p_nCharCount)
        {
            m_nCharCount = p_nCharCount;
        }

        public RemoveActionType GetRemoveActionType()
        {
            return m_enRemoveActionType;
        }

        public TrimActionType GetTrimActionType()
        {
            return m_enTrimActionType;
        }

        public int GetCharCount()
        {
            return m_nCharCount;
        }
    }

    /// <summary>
    /// Case step: a single case transform applied to the text built so far; None leaves the text
    /// unchanged.
    /// </summary>
    public class RenameCaseRule : RenameBaseRule
    {
        private CaseActionType m_enCaseActionType;

        public RenameCaseRule()
        {
            m_enType = RenameRule.Case;
            m_enCaseActionType = CaseActionType.None;
        }

        public void SetCaseActionType(CaseActionType p_enCaseActionType)
        {
            m_enCaseActionType = p_enCaseActionType;
        }

        public CaseActionType GetCaseActionType()
        {
            return m_enCaseActionType;
        }
    }

    /// <summary>
    /// Replace step: m_strSource is the text to find and m_strTarget its replacement. An empty
    /// source means the manager skips the step. m_bCaseSensitive chooses between ordinal and
    /// ordinal ignore-case matching.
    /// </summary>
    public class RenameReplaceRule : RenameBaseRule
    {
        private string m_strSource;
        private string m_strTarget;
        private bool m_bCaseSensitive;

        public RenameReplaceRule()
        {
            m_enType = RenameRule.Replace;
            m_bCaseSensitive = false;
            m_strSource = "";
            m_strTarget = "";
        }

        public void SetSourceStr(string p_strSource)
        {
            m_strSource = p_strSource;
        }

        public void SetTargetStr(string p_strTarget)
        {
            m_strTarget = p_strTarget;
        }

        public void SetCaseSensitive(bool p_bCaseSensitive)
        {
            m_bCaseSensitive = p_bCaseSensitive;
        }

        public string GetSourceStr()
        {
            return m_strSource;
        }

        public string GetTargetStr()
        {
            return m_strTarget;
        }

        public bool GetCaseSensitive()
        {
            return m_bCaseSensitive;
        }
    }

    /// <summary>
    /// Free-text step: the text is appended to the result after any [field] placeholders in it are
    /// replaced with the row's values.
    /// </summary>
    public class RenameFreeTextRule : RenameBaseRule
    {
        private string m_strFreeText;

        public RenameFreeTextRule()
        {
            m_enType = RenameRule.FreeText;
            m_strFreeText = "";
        }

        public void SetFreeText(string p_strFreeText)
        {
            m_strFreeText = p_strFreeText;
        }

        public string GetFreeText()
        {
            return m_strFreeText;
        }
    }

    /// <summary>
    /// Number step: appends pre text, a number, then post text. The number is padded with zeros to
    /// m_nMinDigits, so start 7 with 3 digits gives "007", while 0 digits gives "7". With a
    /// multi-selection, the row index is added to m_nStartNum.
    /// </summary>
    public class RenameNumberRule : RenameBaseRule
    {
        private string m_strPre;
        private string m_strPost;
        private int m_nStartNum;
        private int m_nMinDigits;

        public RenameNumberRule()
        {
            m_enType = RenameRule.Number;
            m_strPre = "";
            m_strPost = "";
            m_nStartNum = 0;
            m_nMinDigits = 0;
        }

        public void SetPreText(string p_strPre)
        {
            m_strPre = p_strPre;
        }

        public void SetPostText(string p_strPost)
        {
            m_strPost = p_strPost;
        }

        public void SetStartNum(int p_nStartNum)
        {
            m_nStartNum = p_nStartNum;
        }

        public void SetMinDigits(int p_nMinDigits)
        {
            m_nMinDigits = p_nMinDigits;
        }

        public string GetPreText()
        {
            return m_strPre;
        }

        public string GetPostText()
        {
            return m_strPost;
        }

        public int GetStartNum()
        {
            return m_nStartNum;
        }

        public int GetMinDigits()
        {
            return m_nMinDigits;
        }
    }
}
