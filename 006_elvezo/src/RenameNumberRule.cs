/*
 * Rename rule that appends a prefix, a counter and a suffix. GetNewAttribute pads the counter with
 * zeros to MinDigits and, when several rows are selected, adds the row index to StartNum. Start 1,
 * 3 digits and row 2 give "003".
 */
using System;

namespace elvezo;

public class RenameNumberRule : RenameBaseRule
{
    private String m_strPre;
    private String m_strPost;
    private int m_nStartNum;
    /// <summary>
    /// A value of 0 produces an empty format string, so the number is not padded.
    /// </summary>
    private int m_nMinDigits;
    
    public RenameNumberRule()
    {
        m_enType = RenameRule.Number;
        m_strPre = "";
        m_strPost = "";
        m_nStartNum = 0;
        m_nMinDigits = 0;
    }
    
    public void SetPreText(String p_strPre) => m_strPre = p_strPre;
    
    public void SetPostText(String p_strPost) => m_strPost = p_strPost;
    
    public void SetStartNum(int p_nStartNum) => m_nStartNum = p_nStartNum;
    
    public void SetMinDigits(int p_nMinDigits) => m_nMinDigits = p_nMinDigits;
    
    public String GetPreText() => m_strPre;
    
    public String GetPostText() => m_strPost;
    
    public int GetStartNum() => m_nStartNum;
    
    public int GetMinDigits() => m_nMinDigits;

}
