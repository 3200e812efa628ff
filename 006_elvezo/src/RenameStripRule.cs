/*
 * Rename rule that combines a removal action with an optional character count and trim direction.
 * When both the count and the direction are set, GetNewAttribute applies the removal only to the
 * first or last counted characters; otherwise it applies the removal to the whole name.
 */
namespace elvezo;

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
    
    public void SetRemoveActionType(RemoveActionType p_enRemoveActionType) => m_enRemoveActionType = p_enRemoveActionType;
    
    public void SetTrimActionType(TrimActionType p_enTrimActionType) => m_enTrimActionType = p_enTrimActionType;
    
    public void SetCharCount(int p_nCharCount) => m_nCharCount = p_nCharCount;
    
    public RemoveActionType GetRemoveActionType() => m_enRemoveActionType ;
    
    public TrimActionType GetTrimActionType() => m_enTrimActionType;
    
    public int GetCharCount() => m_nCharCount;

}
