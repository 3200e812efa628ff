/*
 * Carries one public RenameRule value, which the constructor sets to RenameRule.None.
 */
namespace elvezo
{
    public class RenameBaseRule
    {
        public RenameRule m_enType;
        public RenameBaseRule()
        {
            this.m_enType = RenameRule.None;
        }
    }
}
