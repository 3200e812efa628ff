/*
 * Exposes the program's cloud services as one static entry point, forwarding each call to one of
 * four shared client objects: web shop purchases, cloud packs, PSE/SoundQ sound search, and SES
 * accounts. Most cloud-pack and PSE wrappers block on the client's task with .Result and hand back
 * a plain value, while the SES and waveform wrappers stay async and await it. The four clients are
 * created once with the class and shared by every caller, so any state they keep is common to all
 * calls. ServerUrl lets a single environment setting redirect each service to a folder on another
 * server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Model;

namespace elvezo.CPM
{
    public static class CPManager
    {
        /// <summary>
        /// One instance per client for the whole process; every wrapper below reuses these rather
        /// than building its own.
        /// </summary>
        private static WPServer _wpServer   = new WPServer();
        private static CPServer _cpServer   = new CPServer();
        private static PSEServer _pseServer = new PSEServer();
        private static SESServer _sesServer = new SESServer();

        /// <summary>
        /// A service's address: its own one, or, when ELVEZO_CLOUD_SERVER_URL names a local stand-in
        /// server (the setting Utils.GetServerUrl reads for the cloud-pack server), that server's
        /// folder for the service.
        /// </summary>
        internal static string ServerUrl(string service, string defaultUrl)
        {
            string local = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
            return string.IsNullOrEmpty(local) ? defaultUrl : local.TrimEnd('/') + "/" + service;
        }

        // WPServer -> member purchases
        public static PurchasedCPList GetPurchasedCPs(string userId) => _wpServer.GetPurchasedList(userId);
        /// <summary>
        /// Activates a CloudPack code on the web shop; the answer is its JSON text, or "" when the
        /// shop can't be reached.
        /// </summary>
        public static string ActivateLicenseForSES(string code) => _wpServer.ActivateLicense(code);

        // CPServer -> Cloudpacks
        public static List<CloudPackModel> GetCloudPackData(string serverName, bool isForce) => _cpServer.GetCloudPackData(serverName, isForce).Result;
        /// <summary>
        /// .Result blocks the calling thread until the download task finishes; a failure in the
        /// task surfaces as an AggregateException here.
        /// </summary>
        public static List<FreeCloudPackModel> GetFreeCloudPackData(string serverName, bool isForce) => _cpServer.GetFreeCloudPackData(serverName, isForce).Result;
        public static string DownloadPurchasedCPImage(string serverName, string sku, Action? completeAction = null) => _cpServer.DownloadPurchasedCPImage(serverName, sku, completeAction);
        /// <summary>
        /// Starts both the icon and the image download with the same completeAction; whatever the
        /// two calls return is discarded, and the caller always gets an empty string.
        /// </summary>
        public static string DownloadFreeCPIcon(string serverName, string sku, Action? completeAction = null)
        {
            _cpServer.DownloadFreeCPIcon(serverName, sku, completeAction);
            _cpServer.DownloadFreeCPImage(serverName, sku, completeAction);

            return "";
        }
        /// <summary>
        /// The zip download covers images for all cloud packs on the named server, not one sku.
        /// </summary>
        public static void DownloadImages(string serverName, Action? completeAction = null) => _cpServer.DownloadImageZipFromCloudPacks(serverName, completeAction);
        public static string DownloadEULA(string eula, string serverName, string userId)     => _cpServer.DownloadEULAFromCloudPacks(eula, serverName, userId);
        public static string DownloadDB(string serverName, string userId, string sku, Action<string>? completedAction = null) => _cpServer.DownloadDBFromCloudPacks(serverName, userId, sku, completedAction);
        public static string DownloadNewFreeDB(string serverName, string userId, string sku, string date_added, bool isForce = false, Action<string>? completedAction = null) => _cpServer.DownloadNewFreeDB(serverName, userId, sku, date_added, isForce, completedAction);

        // PSEServer
        public static string GetPSEAuthorizeUrl(string apiKey)                  => _pseServer.GetPSEAuthorizeUrl(apiKey).Result;
        /// <summary>
        /// The tuple is passed on unchanged from the PSE client.
        /// </summary>
        public static (bool, string) GetPSELibraries(string apiKey, string userKey)  => _pseServer.GetPSELibraries(apiKey, userKey).Result;
        /// <summary>
        /// Query type is fixed to "full"; cancelling cts is the caller's only way to stop the
        /// blocked wait early.
        /// </summary>
        public static string GetSearchForPSE(CancellationTokenSource cts, string searchWord, string apiKey, string userKey, int limits, List<KeyValuePair<string, string>>? extraValuePairs = null)
            => _pseServer.GetPSESearch(cts, searchWord, "full", apiKey, userKey, limits, extraValuePairs).Result;
        /// <summary>
        /// Fetches a later page by reusing the library search with an empty word, no extra pairs
        /// and no library id, so only the continuation token selects the results.
        /// </summary>
        public static string GetNextSearchForPSE(CancellationTokenSource cts, string apiKey, string userKey, int limits, string continuationToken)
            => _pseServer.GetPSESearchForLibrary(cts, "", new List<KeyValuePair<string, string>>(), "full", "", apiKey, userKey, limits, continuationToken).Result;
        /// <summary>
        /// An empty continuation token asks for the first page; the arguments are reordered to
        /// match the client's parameter order.
        /// </summary>
        public static string GetPSESearchForLibrary(CancellationTokenSource cts, string searchWord, string libId, int limits, List<KeyValuePair<string, string>> extraValuePairs, string apiKey, string userKey)
            => _pseServer.GetPSESearchForLibrary(cts, searchWord, extraValuePairs, "full", libId, apiKey, userKey, limits, "").Result;
        /// <summary>
        /// Both id lists go to the client as given; pairing ids with library ids is left to it.
        /// </summary>
        public static string GetPSESoundsFromId(List<string> ids, List<string> libIds, string apiKey, string userKey) => _pseServer.GetPSESoundsFromId(ids, libIds, apiKey, userKey).Result;
        /// <summary>
        /// SoundQ sign-in: the address to open for the client id, then the identity answer for it.
        /// </summary>
        public static string GetAuthenticateUrl(string clientId)              => _pseServer.GetAuthenticateUrl(clientId).Result;
        public static string GetIdentify(string clientId, string apiKey)      => _pseServer.GetIdentify(clientId, apiKey).Result;
        /// <summary>
        /// SoundQ searches: the client id stands as the user key; the free search asks for the
        /// "free" query type, the subscription search for the "full" one.
        /// </summary>
        public static string GetFreeSoundSearchForPSE(string searchWord, string clientId, string apiKey)
            => _pseServer.GetPSESearch(new CancellationTokenSource(), searchWord, "free", apiKey, clientId).Result;
        /// <summary>
        /// Each call creates a token source that nothing else holds, so these searches can't be
        /// cancelled by the caller.
        /// </summary>
        public static string GetSoundQSearchForPSE(string searchWord, string clientId, string apiKey)
            => _pseServer.GetPSESearch(new CancellationTokenSource(), searchWord, "full", apiKey, clientId).Result;
        public static string GetUCSAllForPSE(string apiKey)                   => _pseServer.GetPSEUSCAll(apiKey).Result;
        /// <summary>
        /// Unlike the PSE wrappers above, this one awaits instead of blocking, so callers must
        /// await the returned task.
        /// </summary>
        public static async Task<bool> DownloadWaveFormDataForPSE(string url, string destPath) => await _pseServer.DownloadWaveFromData(url, destPath);

        // SESServer
        public static async Task<string> RegisterSES(string user, string password, string email, string first_name = "", string last_name = "")
            => await _sesServer.OnRegister(user, password, email, first_name, last_name);
        /// <summary>
        /// The SES wrappers only await and return the client's result, adding no handling of their
        /// own; first and last name default to empty strings for registration.
        /// </summary>
        public static async Task<string> LoginSES(string email, string password, string token)  => await _sesServer.OnLogin(email, password, token);
        public static async Task<string> RefreshTokenForSES(string token)                        => await _sesServer.OnRefreshToken(token);
        public static async Task<(bool, string)> GetLibrariesForSES(string token)            => await _sesServer.GetLibraries(token);
        public static async Task<string> GetSoundsForSES(CancellationTokenSource cts, string soundId, string libraryId, string token)  =>
        await _sesServer.GetSounds(cts, soundId, libraryId, token);
        /// <summary>
        /// query may be null and is passed through as is.
        /// </summary>
        public static async Task<string> GetSearchForSES(CancellationTokenSource cts, string? query, string token) => await _sesServer.GetSearch(cts, query, token);

        /// <summary>
        /// Same pattern as the PSE waveform download, but it goes through the SES client.
        /// </summary>
        public static async Task<bool> DownloadWaveFormDataForSES(string url, string destPath) => await _sesServer.DownloadWaveFromData(url, destPath);
    }
}
