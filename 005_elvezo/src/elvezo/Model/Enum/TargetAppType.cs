/*
 * Target applications, numbered 0 to 7 in declaration order; the default is the first.
 */
namespace elvezo.Model.Enum
{
    public enum TargetAppType
    {
        REAPER, Nuendo, Cubase, ProTools, Logic, PPro, MediaComposer,  Resolve
    }
}
