/*
 * Three upload targets; PersonalCloudPack, valued zero, is the default mode.
 */
namespace elvezo.ViewModels.Tools
{
    public enum UploadMode
    {
        PersonalCloudPack,
        SFXSwap,
        SES
    }
}
