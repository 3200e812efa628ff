namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Play direction of a Tweaker slot; stored in presets as an int (Forward = 0).
    /// </summary>
    public enum SlotDirection
    {
        Forward,
        Reverse
    }

}
