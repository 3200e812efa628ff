/*
 * Names three loop modes for a slot, numbered 0 to 2.
 */
namespace elvezo.Models.NodeTree
{
    public enum SlotLoopMode
    {
        OneShot,
        Loop,
        PingPong
    }

}
