using System;

namespace elvezo.Model.Enum
{
    /// <summary>
    /// Means to which pack.
    /// </summary>
    public enum CloudPackType
    {
        /// <summary>
        /// None means the item belongs to no cloud pack.
        /// </summary>
        None,
        Purchased,
        PSESound,
        Free,
        SESSound
    }
}
