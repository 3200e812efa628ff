using System;

namespace elvezo.Model.Enum
{
    /// <summary>
    /// Which tab of the results area is active.
    /// </summary>
    public enum TabStateEnum
    {
        TAB_RESULTS,
        TAB_TAGLIST,
        TAB_NODETREE,
        TAB_ADSR,
    }
}
