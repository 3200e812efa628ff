using System;

namespace elvezo.Model.Enum
{
    /// <summary>
    /// Edition level; order runs from Free up to Ultra, with Trial last.
    /// </summary>
    public enum VersionControl
    {
        Free,
        Lite,
        Standard,
        Ultra,
        Trial
    }
}
