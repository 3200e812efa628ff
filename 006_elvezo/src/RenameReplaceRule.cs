/*
 * Rename rule that replaces every occurrence of a source string with a target string, using
 * ordinal comparison that is either case-sensitive or ignores case. Ignoring case is the default.
 * GetNewAttribute skips the rule when the source string is empty.
 */
using System;

namespace elvezo;

public class RenameReplaceRule : RenameBaseRule
{
    private String m_strSource;
    private String m_strTarget;
    private bool m_bCaseSensitive;
    
    public RenameReplaceRule()
    {
        m_enType = RenameRule.Replace;
        m_bCaseSensitive = false;
        m_strSource = "";
        m_strTarget = "";
    }
    
    public void SetSourceStr(String p_strSource) => m_strSource = p_strSource;
    
    public void SetTargetStr(String p_strTarget) => m_strTarget = p_strTarget;
    
    public void SetCaseSensitive(bool p_bCaseSensitive) => m_bCaseSensitive = p_bCaseSensitive;
    
    public String GetSourceStr() => m_strSource;
    
    public String GetTargetStr() => m_strTarget;
    
    public bool GetCaseSensitive() => m_bCaseSensitive;
    
}
