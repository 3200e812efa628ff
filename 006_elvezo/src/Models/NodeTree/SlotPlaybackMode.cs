namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Members take implicit values from their order, so inserting one renumbers those after it.
    /// </summary>
    public enum SlotPlaybackMode
    {
        OneShot,
        Loop,
        Reverse,
        PingPongForward,   // A→B→A→B
        ReverseLoop,       // B→A→B→A
        PingPongReverse    // B→A→B (single cycle)
    }

}
