/*
 * Rename rule that stores which case change to apply. GetNewAttribute reads it, and the default
 * None leaves the name unchanged.
 */
namespace elvezo;

public class RenameCaseRule : RenameBaseRule
{
    private CaseActionType m_enCaseActionType;
    
    public RenameCaseRule()
    {
        m_enType = RenameRule.Case;
        m_enCaseActionType = CaseActionType.None;
    }
    
    public void SetCaseActionType(CaseActionType p_enCaseActionType) => m_enCaseActionType = p_enCaseActionType;
    
    public CaseActionType GetCaseActionType() => m_enCaseActionType;
    
}
