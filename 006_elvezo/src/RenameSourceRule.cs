/*
 * Rename rule naming a row field whose value is appended to the new name. The "filename" field
 * gets special extension handling.
 */
using System;

namespace elvezo;

public class RenameSourceRule : RenameBaseRule
{
    private String m_strSourceText;

    public RenameSourceRule()
    {
        m_enType = RenameRule.Source;
        m_strSourceText = "";
    }
    
    public void SetSourceText(String p_strSourceText) => m_strSourceText = p_strSourceText;

    public String GetSourceText() => m_strSourceText;

}
