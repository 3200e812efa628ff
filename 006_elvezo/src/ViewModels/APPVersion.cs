/*
 * Edition kinds the app can report; None, valued zero, is the default.
 */
namespace elvezo.ViewModels
{
    public enum APPVersion
    {
        None,
        Free,
        Trial,
        Beta
    }
}
