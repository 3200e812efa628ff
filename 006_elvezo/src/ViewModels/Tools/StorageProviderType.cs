/*
 * Three cloud storage providers; Wasabi, valued zero, is the default.
 */
namespace elvezo.ViewModels.Tools
{
    public enum StorageProviderType
    {
        Wasabi,
        AmazonS3,
        GoogleCloud
    }
}
