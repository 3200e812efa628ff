/*
 * Rename rule holding literal text that is appended to the new name. Any bracketed field names in
 * it are replaced with the row's values.
 */
using System;

namespace elvezo;

public class RenameFreeTextRule : RenameBaseRule
{
    private String m_strFreeText;
    
    public RenameFreeTextRule()
    {
        m_enType = RenameRule.FreeText;
        m_strFreeText = "";
    }
    
    public void SetFreeText(String p_strFreeText) => m_strFreeText = p_strFreeText;
    
    public String GetFreeText() => m_strFreeText;
    
}
