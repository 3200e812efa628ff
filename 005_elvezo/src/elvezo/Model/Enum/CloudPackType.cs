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
        PSE,
        Free,
        SES,
        // The values above are stored in the database's is_cloudpack column (2 is a PSE sound,
        // 4 an SES sound), so further kinds go after them.
        PSE_FILE,
        Library,
        Deezer,
        BHProvided,
        ZIP,
        ClientProvided,
        WasabiPublic,
        CloudPackView,
        CloudPackLite,
        UnPurchasedCloudPackLite,
        Local,
        READONLY_PACK,
        CLOUDPACK_MISSING,
        Cloud,
        BHCLOUDFILE,
        CloudStock,
        CloudHTTP,
        LocalZip,
        Dufx,
        Personal,
        CloudPack,
        Spliced,
        Trial,
        Prod,
        CloudFiles,
        CloudPackDirect,
        OPDB,
        TCP,
        LQ,
        IsPackage,
        FOLDERONLY,
        UnPurchasedCloudPack,
        PHP,
        Auth,
        UnAuth,
        REMIX,
        REGULAR,
        CloudPackTube,
        BH,
        Strata,
        CPM,
        Localfile,
        Primary,
        Secundary,
        CloudPacksPSEPurchase,
        CloudPacksPSEFree,
        CloudPacksPurchased
    }
}
