/*
 * Fetches cloud-pack assets from a server chosen by name: EULA documents, pack images and icons,
 * an icon bundle zip, per-user pack databases, and the tab-separated catalogs of free and paid
 * packs. Every file download goes through HttpClientEx, is tried twice, and lands in a folder
 * supplied by Utils; most download methods reuse a file already on disk instead of fetching it
 * again. Databases are then passed to DBUtils for an encryption step, and only a true result keeps
 * the file. The catalog loaders cache the TSV text in the data folder, parse it with
 * ReadItemsFromString into a DataTable and map its columns onto models; for paid packs, MergeItems
 * then uses IsEqualSKU to group near-identical SKUs.
 */
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net;

namespace elvezo.CPM
{
    /// <summary>
    /// Holds no state: every method works from its arguments, the constants and the Utils paths,
    /// and all download methods block the calling thread until the transfer ends.
    /// </summary>
    internal class CPServer
    {
        const string FreeCPBaseUrl = "_000/";
        /// <summary>
        /// The list loaders append these catalog paths to the server URL after a slash.
        /// </summary>
        const string FreeCPListUrl = "_000/_FreeCloudPacks.tsv";
        const string CPListUrl = "_Common/CloudPackList.tsv";
        const string ImageUrl = "_000/_Icons.zip";
        /// <summary>
        /// Returns the local path of the EULA for name, or an empty string when the path would
        /// leave the user's EULA folder or no file exists after the download attempts. A cached
        /// file is returned without any network request, so a changed server copy is only picked up
        /// once the local file is removed.
        /// </summary>
        public string DownloadEULAFromCloudPacks(string name, string server_name, string user_id)
        {
            string url = Utils.GetServerUrl(server_name) + "/_000/_EULA/" + name + ".rtf";
            string eula_dir = Utils.GetAppCPMUserEULAPath(user_id);
            string file_path = Path.Combine(eula_dir, name + ".rtf");
            // Rejects names that resolve outside eula_dir, such as one holding ..\ segments; see
            // IsPathInsideFolder.
            if (!IsPathInsideFolder(eula_dir, file_path))
            {
                return "";
            }
            try
            {
                if (!File.Exists(file_path))
                {
                    // The first attempt's exception is swallowed and only sets this flag. An
                    // exception from the second attempt reaches the outer catch, which turns it
                    // into an empty result.
                    bool isSecond = false;
                    try
                    {
                        using (var client = new HttpClientEx())
                        {
                            // Timeout is in seconds, as HttpClientEx converts it with
                            // TimeSpan.FromSeconds.
                            client.Timeout = 20;
                            client.DownloadFile(new Uri(url), file_path);
                        }
                    }
                    catch
                    {
                        isSecond = true;
                    }
                    if (isSecond)
                    {
                        using (var client = new HttpClientEx())
                        {
                            client.Timeout = 20;
                            client.DownloadFile(new Uri(url), file_path);
                        }
                    }
                }
                // The file's existence is checked again rather than trusting the download call, so
                // this check also covers the cached case.
                if (File.Exists(file_path))
                {
                    return file_path;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Gets a purchased pack's image, stored as sku.png in the images folder. It runs
        /// completeAction whenever a file is available, both for a cached image and for a freshly
        /// downloaded one, and returns an empty string on failure without calling completeAction.
        /// </summary>
        internal string DownloadPurchasedCPImage(string serverName, string sku, Action completeAction = null)
        {
            string images_dir = Utils.GetAppCPMImagesPath();
            string image_path = Path.Combine(images_dir, sku + ".png");
            if (!IsPathInsideFolder(images_dir, image_path))
            {
                return "";
            }
            // The text before the first dash names the server folder. For sku ABC-1001 the URL
            // becomes server/ABC/ABC-1001/ABC-1001.png, and a sku without a dash uses the whole
            // sku as the folder.
            string pkg_id = sku.Split("-")[0];
            string url = Utils.GetServerUrl(serverName) + "/" + pkg_id + "/" + sku + "/" + sku + ".png";
            if (File.Exists(image_path))
            {
                if (completeAction != null)
                {
                    completeAction();
                }
                return image_path;
            }
            try
            {
                // Uses the same two-try pattern as DownloadEULAFromCloudPacks: a failure of the
                // second attempt is swallowed by the outer catch and yields an empty string.
                bool isSecond = false;
                try
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                catch
                {
                    isSecond = true;
                }
                if (isSecond)
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                if (File.Exists(image_path))
                {
                    if (completeAction != null)
                    {
                        completeAction();
                    }
                    return image_path;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Fetches a free pack's image from the _000 folder on the server into the images folder.
        /// Unlike the purchased variant, a cached file is returned without calling completeAction;
        /// only a fresh download triggers it.
        /// </summary>
        internal string DownloadFreeCPImage(string serverName, string sku, Action completeAction = null)
        {
            string images_dir = Utils.GetAppCPMImagesPath();
            string image_path = Path.Combine(images_dir, sku + ".png");
            if (!IsPathInsideFolder(images_dir, image_path))
            {
                return "";
            }
            string url = Utils.GetServerUrl(serverName) + "/_000/" + sku + "/" + sku + ".png";
            if (File.Exists(image_path))
            {
                return image_path;
            }
            try
            {
                bool isSecond = false;
                try
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                catch
                {
                    isSecond = true;
                }
                if (isSecond)
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                if (File.Exists(image_path))
                {
                    if (completeAction != null)
                    {
                        completeAction();
                    }
                    return image_path;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Icons are keyed by the sku prefix, not the whole sku. ABC-1001 and ABC-1002 both map to
        /// ABC.png locally, so whichever is fetched first serves both, while the URL still uses the
        /// full sku folder, as in _000/ABC-1001/ABC.png.
        /// </summary>
        internal string DownloadFreeCPIcon(string serverName, string sku, Action completeAction = null)
        {
            string icons_dir = Utils.GetAppCPMIconsPath();
            string image_path = Path.Combine(icons_dir, sku.Split("-")[0] + ".png");
            if (!IsPathInsideFolder(icons_dir, image_path))
            {
                return "";
            }
            string url = Utils.GetServerUrl(serverName) + "/_000/" + sku + "/" + sku.Split("-")[0] + ".png";
            // As in DownloadFreeCPImage, an existing icon is returned without running
            // completeAction.
            if (File.Exists(image_path))
            {
                return image_path;
            }
            try
            {
                bool isSecond = false;
                try
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                catch
                {
                    isSecond = true;
                }
                if (isSecond)
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), image_path);
                    }
                }
                if (File.Exists(image_path))
                {
                    if (completeAction != null)
                    {
                        completeAction();
                    }
                    return image_path;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Fetches a free pack database for userId and reports the outcome twice: through the
        /// return value (a path or an empty string) and through completedAction. The callback
        /// receives the path on success, "Timeout" for timeouts and connection failures of the
        /// second attempt, an exception message, or an empty string when the file is missing or
        /// encryption fails, so callers have to tell a path from a message by its content.
        /// </summary>
        public string DownloadNewFreeDB(string serverName, string userId, string sku, string date_added, bool isForce = false, Action<string> completedAction = null)
        {
            Utils.DeepLogWrite("DownloadNewFreeDB Starting... Server  " + serverName + ", SKU " + sku);
            // The URL choice is case-insensitive and ordered. The free-000 check runs last, so it
            // overrides the bbc-000 zip URL, and every sku containing free-000 fetches the same
            // shared FREE-000.db.
            string url = Utils.GetServerUrl(serverName) + "/_000/" + sku + "/" + sku + ".db";
            if (sku.ToLower().Contains("bbc-000"))
            {
                url = Utils.GetServerUrl(serverName) + "/_000/" + sku + "/" + sku + ".zip";
            }
            if (sku.ToLower().Contains("free-000"))
            {
                url = Utils.GetServerUrl(serverName) + "/_000/FREE-000/FREE-000.db";
            }
            int timeOut = 20;
            // The local name comes from Encryption.Encrypt on sku and userId, with each character
            // that is invalid in a file name replaced by an underscore; for example, a/b becomes
            // a_b.
            string enc_value = Encryption.Encrypt(sku, userId, false);
            enc_value = string.Join("_", enc_value.Split(Path.GetInvalidFileNameChars()));
            string file_path = Path.Combine(Utils.GetAppCPMUserFreeDBPath(userId), enc_value + ".db");
            // The download lands at file_path, and the usable .db ends up at file_path_final. The
            // two differ only for bbc-000, whose zip download also gets a 40-second timeout
            // instead of 20.
            string file_path_final = Path.Combine(Utils.GetAppCPMUserFreeDBPath(userId), enc_value + ".db");
            if (sku.ToLower().Contains("bbc-000"))
            {
                timeOut = 40;
                file_path = Path.Combine(Utils.GetAppCPMUserFreeDBPath(userId), enc_value + ".zip");
            }
            Utils.DeepLogWrite("DownloadNewFreeDB 01: ");
            try
            {
                if (File.Exists(file_path_final))
                {
                    Utils.DeepLogWrite("DownloadNewFreeDB 02: ");
                    DateTime date_added_time;
                    // If date_added does not parse as MM/dd/yyyy, date_added_time stays
                    // DateTime.MinValue, so any existing file counts as newer and is reused unless
                    // isForce is set.
                    DateTime.TryParseExact(date_added, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date_added_time);
                    FileInfo fi = new FileInfo(file_path_final);
                    // A local copy written after the catalog's date_added counts as current. An
                    // older copy, or any copy when isForce is true, is deleted so the download
                    // below replaces it.
                    if (isForce == false && fi.LastWriteTime > date_added_time)
                    {
                        Utils.DeepLogWrite("DownloadNewFreeDB Finished: " + file_path_final);
                        if (completedAction != null)
                        {
                            completedAction(file_path_final);
                        }
                        return file_path_final;
                    }
                    else
                    {
                        File.Delete(file_path_final);
                    }
                }
                // A failure of the first attempt is only logged. Only a failure of the second
                // attempt is reported to completedAction and ends the call.
                bool isSecond = false;
                try
                {
                    Utils.DeepLogWrite("DownloadNewFreeDB 03: ");
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = timeOut;
                        client.DownloadFile(new Uri(url), file_path);
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite("DownloadNewFreeDB 04: " + ex.Message);
                    isSecond = true;
                }
                if (isSecond)
                {
                    try
                    {
                        Utils.DeepLogWrite("DownloadNewFreeDB 05: ");
                        using (var client = new HttpClientEx())
                        {
                            client.Timeout = timeOut;
                            client.DownloadFile(new Uri(url), file_path);
                        }
                    }
                    catch (WebException ex)
                    {
                        // Timeouts and failed connections collapse to the fixed text Timeout so
                        // callers can detect them by string; other statuses pass their message
                        // through.
                        if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectFailure)
                        {
                            if (completedAction != null)
                            {
                                completedAction("Timeout");
                            }
                        }
                        else if (completedAction != null)
                        {
                            completedAction(ex.Message);
                        }
                        return "";
                    }
                    catch (AggregateException ex) when (ex.InnerException is TaskCanceledException || ex.InnerException is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError })
                    {
                        // This case is reached when the blocking .Result in HttpClientEx wraps an
                        // HttpClient timeout (TaskCanceledException) or a connection error. Both
                        // are reported as Timeout, the same as the WebException case above.
                        if (completedAction != null)
                        {
                            completedAction("Timeout");
                        }
                        return "";
                    }
                    catch (Exception ex)
                    {
                        if (completedAction != null)
                        {
                            completedAction(ex.Message);
                        }
                        return "";
                    }
                }
                // In post-processing, the bbc-000 zip is unpacked and renamed to file_path_final.
                // Every database then goes through DBUtils with the fixed id text bh-000 rather
                // than userId, and only a true result keeps the file.
                if (File.Exists(file_path))
                {
                    Utils.DeepLogWrite("DownloadNewFreeDB 06: ");
                    bool isAllSuccessDownloaded = false;
                    if (sku.ToLower().Contains("bbc-000"))
                    {
                        Utils.DeepLogWrite("DownloadNewFreeDB 07: ");
                        // Extraction writes into the per-user folder, overwriting existing files,
                        // and must yield a file named BBC-000.db. After the move, file_path is
                        // switched to the .db extension and so equals file_path_final.
                        ZipFile.ExtractToDirectory(file_path, Path.GetDirectoryName(file_path), true);
                        File.Delete(file_path);
                        File.Move(Path.Combine(Path.GetDirectoryName(file_path), "BBC-000.db"), file_path_final, true);
                        file_path = Path.ChangeExtension(file_path, ".db");
                        // .Result blocks until the async encryption finishes. Its exceptions
                        // arrive as AggregateException and end in the outer catch.
                        isAllSuccessDownloaded = DBUtils.EncryptDatabaseWithServerForBBC(file_path, serverName, "bh-000").Result;
                    }
                    else
                    {
                        Utils.DeepLogWrite("DownloadNewFreeDB 08: ");
                        isAllSuccessDownloaded = DBUtils.EncryptDatabaseWithServer(file_path, serverName, "bh-000", sku, true).Result;
                    }
                    if (isAllSuccessDownloaded)
                    {
                        Utils.DeepLogWrite("DownloadNewFreeDB Finished: " + file_path);
                        if (completedAction != null)
                        {
                            completedAction(file_path);
                        }
                        return file_path;
                    }
                    Utils.DeepLogWrite("DownloadNewFreeDB 09: ");
                    // A file that failed encryption is removed so the next call downloads it
                    // afresh instead of reusing it through the date check.
                    File.Delete(file_path);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("DownloadNewFreeDB Exception: >>>>>. " + ex.Message);
                if (completedAction != null)
                {
                    completedAction(ex.Message);
                }
                return "";
            }
            // This point is reached when the file is absent after downloading or when encryption
            // returned false; in both cases the callback gets an empty string.
            Utils.DeepLogWrite("DownloadNewFreeDB Finished with Error");
            if (completedAction != null)
            {
                completedAction("");
            }
            return "";
        }
        /// <summary>
        /// Fetches a purchased pack's database into the per-user folder, named as in
        /// DownloadNewFreeDB from Encryption.Encrypt on sku and userId. There is no date or force
        /// check: an existing file skips only the download, and the DBUtils step below runs on it
        /// on every call. Any failure, including a thrown exception, ends with completedAction("")
        /// and an empty return value.
        /// </summary>
        public string DownloadDBFromCloudPacks(string serverName, string userId, string sku, Action<string> completedAction = null)
        {
            // The path segments follow the purchased image layout: for ABC-1001 this is
            // server/ABC/ABC-1001/ABC-1001.db.
            string url = Utils.GetServerUrl(serverName) + "/" + sku.Split('-')[0] + "/" + sku + "/" + sku + ".db";
            string enc_value = Encryption.Encrypt(sku, userId, false);
            enc_value = string.Join("_", enc_value.Split(Path.GetInvalidFileNameChars()));
            string file_path = Path.Combine(Utils.GetAppCPMUserDBPath(userId), enc_value + ".db");
            try
            {
                if (!File.Exists(file_path))
                {
                    bool isSecond = false;
                    try
                    {
                        using (var client = new HttpClientEx())
                        {
                            client.Timeout = 20;
                            client.DownloadFile(new Uri(url), file_path);
                        }
                    }
                    catch
                    {
                        isSecond = true;
                    }
                    if (isSecond)
                    {
                        using (var client = new HttpClientEx())
                        {
                            client.Timeout = 20;
                            client.DownloadFile(new Uri(url), file_path);
                        }
                    }
                }
                if (File.Exists(file_path))
                {
                    bool isAllSuccessDownloaded = false;
                    // Purchased databases are processed with userId, whereas the free path uses a
                    // fixed id. The bbc-000 variant does not receive the sku.
                    if (sku.ToLower().Contains("bbc-000"))
                    {
                        isAllSuccessDownloaded = DBUtils.EncryptDatabaseWithServerForBBC(file_path, serverName, userId).Result;
                    }
                    else
                    {
                        isAllSuccessDownloaded = DBUtils.EncryptDatabaseWithServer(file_path, serverName, userId, sku, false).Result;
                    }
                    if (isAllSuccessDownloaded)
                    {
                        if (completedAction != null)
                        {
                            completedAction(file_path);
                        }
                        return file_path;
                    }
                    // Deleting the file here means the next call downloads it again rather than
                    // re-processing a rejected file.
                    File.Delete(file_path);
                }
            }
            catch { }
            if (completedAction != null)
            {
                completedAction("");
            }
            return "";
        }
        /// <summary>
        /// Refreshes the shared icon set: it downloads _Icons.zip into the CPM root, extracts it
        /// there, and moves files from the resulting _Icons folder into the icons folder. No cached
        /// zip is checked, so every call fetches it again, and existing icons are never replaced,
        /// so a changed server icon only lands when the local file is missing.
        /// </summary>
        public string DownloadImageZipFromCloudPacks(string serverName, Action completeAction = null)
        {
            string file_path = Path.Combine(Utils.GetAppCPMPath(), "_Icons.zip");
            string url = Utils.GetServerUrl(serverName) + "/_000/_Icons.zip";
            try
            {
                bool isSecond = false;
                try
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), file_path);
                    }
                }
                catch
                {
                    isSecond = true;
                }
                if (isSecond)
                {
                    using (var client = new HttpClientEx())
                    {
                        client.Timeout = 20;
                        client.DownloadFile(new Uri(url), file_path);
                    }
                }
                if (File.Exists(file_path))
                {
                    // The zip is expected to contain a top-level _Icons folder, and extraction
                    // overwrites leftovers from earlier runs. The zip is deleted right away, so
                    // the returned path names a file that no longer exists; a non-empty result
                    // only signals success.
                    ZipFile.ExtractToDirectory(file_path, Path.GetDirectoryName(file_path), true);
                    File.Delete(file_path);
                    try
                    {
                        foreach (var source_path in Directory.EnumerateFiles(Path.Combine(Utils.GetAppCPMPath(), "_Icons")))
                        {
                            string dest_path = Path.Combine(Utils.GetAppCPMIconsPath(), Path.GetFileName(source_path));
                            if (!File.Exists(dest_path))
                            {
                                File.Move(source_path, dest_path, true);
                            }
                        }
                        // Removes the extracted folder along with any icons that were skipped
                        // because a copy already existed. Errors in this block are swallowed, and
                        // completeAction still runs.
                        Directory.Delete(Path.Combine(Utils.GetAppCPMPath(), "_Icons"), true);
                    }
                    catch { }
                    if (completeAction != null)
                    {
                        completeAction();
                    }
                    return file_path;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Loads the free pack catalog and caches the raw TSV as free.tsv in the data folder;
        /// isForce discards the cache first. Returns an empty list on a non-OK response, a missing
        /// file or any exception (which is logged), and otherwise one model per valid data row,
        /// with id numbered from 1 in file order.
        /// </summary>
        public async Task<List<FreeCloudPackModel>> GetFreeCloudPackData(string serverName, bool isForce)
        {
            List<FreeCloudPackModel> result_items = new List<FreeCloudPackModel>();
            try
            {
                string file_path = Path.Combine(Utils.GetAppCPMDataPath(), "free.tsv");
                if (isForce == true && File.Exists(file_path) == true)
                {
                    File.Delete(file_path);
                }
                if (File.Exists(file_path) == false)
                {

                    // Proxy use is switched off, so the request goes straight to the server
                    // regardless of system proxy settings.
                    HttpClientHandler httpClientHandler = new HttpClientHandler();
                    httpClientHandler.Proxy = null;
                    httpClientHandler.UseProxy = false;
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        HttpResponseMessage httpResponse = await client.GetAsync(new Uri(Utils.GetServerUrl(serverName) + "/" + FreeCPListUrl));


                        string content = await httpResponse.Content.ReadAsStringAsync();
                        // The body is read before the status check so it can be logged. A non-OK
                        // reply is never written to the cache, so the next call tries again.
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            Utils.LogWrite("GetFreeCloudPackData Error: " + httpResponse.StatusCode.ToString());
                            Utils.LogWrite("GetFreeCloudPackData Error: " + content);
                            return result_items;
                        }
                        // An empty body leaves no cache file, which the existence check below
                        // turns into an empty list.
                        if (content.Length > 0)
                        {
                            using (TextWriter tWriter = new StreamWriter(file_path))
                            {
                                tWriter.Write(content);
                                tWriter.Flush();
                                tWriter.Close();
                            }
                        }
                    }
                }
                if (File.Exists(file_path) == false)
                {
                    return result_items;
                }
                // The cache file is read back even right after it is written, so parsing always
                // works from the file.
                using (TextReader tReader = new StreamReader(file_path))
                {
                    var cloudpack_str = tReader.ReadToEnd();
                    tReader.Close();
                    if (cloudpack_str.Length > 0)
                    {
                        DataTable dt = ReadItemsFromString(cloudpack_str);
                        int ind = 1;
                        foreach (DataRow row in dt.Rows)
                        {
                            FreeCloudPackModel m = new FreeCloudPackModel();
                            m.id = ind++;
                            // Columns are matched by name, so their order in the TSV does not
                            // matter. The first five need an exact name, the rest match any header
                            // containing the text, and unknown columns are ignored; all values
                            // stay strings.
                            foreach (DataColumn column in dt.Columns)
                            {
                                string value = row[column.ColumnName] as string;
                                if (column.ColumnName == "sku")
                                {
                                    m.sku = value;
                                }
                                else if (column.ColumnName == "vendor")
                                {
                                    m.vendor = value;
                                }
                                else if (column.ColumnName == "description")
                                {
                                    m.description = value;
                                }
                                else if (column.ColumnName == "is_visible")
                                {
                                    m.is_visible = value;
                                }
                                else if (column.ColumnName == "promo_text")
                                {
                                    m.promo_text = value;
                                }
                                else if (column.ColumnName.Contains("date_added"))
                                {
                                    m.date_added = value;
                                }
                                else if (column.ColumnName.Contains("promo_start_date"))
                                {
                                    m.promo_start_date = value;
                                }
                                else if (column.ColumnName.Contains("promo_end_date"))
                                {
                                    m.promo_end_date = value;
                                }
                                else if (column.ColumnName.Contains("is_affilate"))
                                {
                                    m.is_affilate = value;
                                }
                                else if (column.ColumnName.Contains("website_link"))
                                {
                                    m.website_link = value;
                                }
                                else if (column.ColumnName.Contains("email"))
                                {
                                    m.email = value;
                                }
                            }
                            result_items.Add(m);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(ex.Message);
            }
            return result_items;
        }
        /// <summary>
        /// Loads the paid pack catalog, cached as cp.tsv in the data folder in the same way as the
        /// free list. Rows without a price are dropped, a sale window is applied, and entries with
        /// near-identical SKUs are grouped by MergeItems. Exceptions are swallowed without logging.
        /// </summary>
        public async Task<List<CloudPackModel>> GetCloudPackData(string serverName, bool isForce)
        {
            List<CloudPackModel> result_items = new List<CloudPackModel>();
            try
            {
                string file_path = Path.Combine(Utils.GetAppCPMDataPath(), "cp.tsv");
                if (isForce == true && File.Exists(file_path) == true)
                {
                    File.Delete(file_path);
                }
                if (File.Exists(file_path) == false)
                {

                    HttpClientHandler httpClientHandler = new HttpClientHandler();
                    httpClientHandler.Proxy = null;
                    httpClientHandler.UseProxy = false;
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        // A non-success response is never cached, which lets the next call retry.
                        HttpResponseMessage cpResponse = await client.GetAsync(new Uri(Utils.GetServerUrl(serverName) + "/" + CPListUrl));
                        string content = cpResponse.IsSuccessStatusCode ? await cpResponse.Content.ReadAsStringAsync() : "";
                        if (content.Length > 0)
                        {
                            using (TextWriter tWriter = new StreamWriter(file_path))
                            {
                                tWriter.Write(content);
                                tWriter.Flush();
                                tWriter.Close();
                            }
                        }
                    }
                }
                if (File.Exists(file_path) == false)
                {
                    return result_items;
                }
                using (TextReader tReader = new StreamReader(file_path))
                {
                    var cloudpack_str = tReader.ReadToEnd();
                    tReader.Close();
                    if (cloudpack_str.Length > 0)
                    {
                        DataTable dt = ReadItemsFromString(cloudpack_str);
                        int ind = 1;
                        foreach (DataRow row in dt.Rows)
                        {
                            CloudPackModel m = new CloudPackModel();
                            m.Id = ind++;
                            string promo_start_date_str = "";
                            string promo_end_date_str = "";
                            foreach (DataColumn column in dt.Columns)
                            {
                                string value = row[column.ColumnName] as string;
                                // The first column is always read as SKU, whatever its header
                                // text. A column literally named SKU elsewhere also writes SKU,
                                // and the later column wins.
                                if (column.ColumnName == "SKU" || column.Ordinal == 0)
                                {
                                    m.SKU = value;
                                }
                                else if (column.ColumnName == "company")
                                {
                                    m.company = value;
                                }
                                else if (column.ColumnName == "library_name")
                                {
                                    m.library_name = value;
                                }
                                else if (column.ColumnName == "short_description")
                                {
                                    m.short_description = value;
                                }
                                else if (column.ColumnName == "library_title")
                                {
                                    m.library_title = value;
                                }
                                else if (column.ColumnName == "price")
                                {
                                    m.price = value;
                                }
                                else if (column.ColumnName == "promo_text")
                                {
                                    m.promo_text = value;
                                }
                                else if (column.ColumnName == "sound_count")
                                {
                                    m.sound_count = value;
                                }
                                else if (column.ColumnName == "format")
                                {
                                    m.format = value;
                                }
                                else if (column.ColumnName == "sample_rate")
                                {
                                    m.sample_rate = value;
                                }
                                else if (column.ColumnName.Contains("date_added"))
                                {
                                    m.date_added = value;
                                }
                                else if (column.ColumnName == "has_alt_version")
                                {
                                    m.has_alt_version = value;
                                }
                                else if (column.ColumnName == "category")
                                {
                                    m.category = value;
                                }
                                else if (column.ColumnName == "keywords")
                                {
                                    m.keywords = value;
                                }
                                else if (column.ColumnName == "details_short")
                                {
                                    m.details_short = value;
                                }
                                else if (column.ColumnName == "details_long")
                                {
                                    m.details_long = value;
                                }
                                else if (column.ColumnName == "path")
                                {
                                    m.path = value;
                                }
                                else if (column.ColumnName == "email")
                                {
                                    m.emails = value;
                                }
                                else if (column.ColumnName == "split")
                                {
                                    m.splits = value;
                                }
                                else if (column.ColumnName == "sale")
                                {
                                    m.sale = value;
                                }
                                else if (column.ColumnName == "stripeID")
                                {
                                    m.stripeID = value;
                                }
                                else if (column.ColumnName == "sale_start_date")
                                {
                                    promo_start_date_str = value;
                                }
                                else if (column.ColumnName == "sale_end_date")
                                {
                                    promo_end_date_str = value;
                                }
                            }
                            // A row with an empty or missing price gets no entry, but it has
                            // already consumed an id, so the ids of kept rows can have gaps.
                            if (m.price != null && m.price != string.Empty)
                            {
                                m.image_uri = "";
                                m.isSale = false;
                                // A sale is active only when both dates are present and the
                                // current time lies between them, inclusive. An unparsable date
                                // becomes ConvertDateTime's fallback, so a bad start with a future
                                // end still counts as on sale, while a bad end never does.
                                if (promo_start_date_str != string.Empty && promo_end_date_str != string.Empty)
                                {
                                    DateTime sale_start_date = ConvertDateTime(promo_start_date_str);
                                    DateTime sale_end_date = ConvertDateTime(promo_end_date_str);
                                    if (sale_start_date <= DateTime.Now && sale_end_date >= DateTime.Now)
                                    {
                                        m.sale_start_date = sale_start_date;
                                        m.sale_end_date = sale_end_date;
                                        m.isSale = true;
                                    }
                                }
                                result_items.Add(m);
                            }
                        }
                        // Grouping runs after filtering, so only priced rows take part.
                        result_items = MergeItems(result_items);
                    }
                }
            }
            catch { }
            return result_items;
        }
        /// <summary>
        /// Groups items in input order: the first item of each SKU family stays at the top level
        /// and each later match is appended to its children, so the result keeps the catalog order
        /// of those first members. Each item is compared with every group found so far, so the work
        /// grows quadratically with the number of rows.
        /// </summary>
        private List<CloudPackModel> MergeItems(IList<CloudPackModel> items)
        {
            List<CloudPackModel> result_items = new List<CloudPackModel>();
            foreach (var item in items)
            {
                CloudPackModel existing_item = result_items.Where(x => IsEqualSKU(x.SKU, item.SKU))
                    .FirstOrDefault();
                if (existing_item == null)
                {
                    result_items.Add(item);
                }
                else
                {
                    existing_item.children.Add(item);
                }
            }
            return result_items;
        }
        /// <summary>
        /// Treats two SKUs as one family when they are identical, or when they have the same length
        /// and the same text before the first dash, differ only in the final character, and have
        /// more than three characters after the dash. For ABC-1001 and ABC-1002, the prefixes ABC
        /// match, the parts 1001 and 1002 have four characters, and ABC-100 equals ABC-100, so they
        /// match. ABC-12 and ABC-13 do not, because their parts have only two characters.
        /// </summary>
        private bool IsEqualSKU(string sku1, string sku2)
        {
            if (sku1.Equals(sku2))
            {
                return true;
            }
            // Count() here is the LINQ character count, which is the same as Length.
            if (sku1.Count() != sku2.Count())
            {
                return false;
            }
            // idx points just past the first dash, and the prefix comparison uses the text before
            // it.
            int idx1 = sku1.IndexOf('-') + 1;
            int idx2 = sku2.IndexOf('-') + 1;
            if (!sku1.Substring(0, idx1 - 1).Equals(sku2.Substring(0, idx2 - 1)))
            {
                return false;
            }
            string value1 = sku1.Substring(idx1, sku1.Length - idx1);
            string value2 = sku2.Substring(idx2, sku2.Length - idx2);
            if (value1.Length == value2.Length)
            {
                if (value1.Equals(value2))
                {
                    return true;
                }
                else if (value1.Length > 3)
                {
                    if (sku1.Substring(0, sku1.Length - 1).Equals(sku2.Substring(0, sku2.Length - 1)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Keeps download targets inside the intended folder. The base gets exactly one trailing
        /// separator, so a sibling folder such as images2 does not pass as inside images. Relative
        /// parts like .. are resolved before comparing, the comparison ignores case, and an empty
        /// base means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            fullBase = Path.TrimEndingDirectorySeparator(fullBase) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Parses catalog dates in US month-first order, with one- or two-digit month and day and a
        /// four-digit year. Any other text returns a fixed early fallback date, which always lies
        /// in the past for sale checks.
        /// </summary>
        private DateTime ConvertDateTime(string datetime)
        {
            DateTime result;
            string[] formats = { "MM/dd/yyyy", "M/d/yyyy", "M/dd/yyyy", "MM/d/yyyy" };
            if (DateTime.TryParseExact(datetime, formats, new CultureInfo("en-US"),
                DateTimeStyles.None, out result))
            {
                return result;
            }
            else
            {
                return new DateTime(2000, 1, 1);
            }
        }
        /// <summary>
        /// Splits the TSV text on Environment.NewLine, so line breaks must match the platform's
        /// newline to produce separate rows. The first line supplies the column names, and each
        /// later line is added only if it has exactly as many tab-separated fields as the header.
        /// Under a multi-column header this drops blank lines, such as a trailing empty one, along
        /// with malformed rows; fields are taken as-is with no quoting rules.
        /// </summary>
        private DataTable ReadItemsFromString(string tsvData)
        {
            DataTable dt = new DataTable();
            var rows = tsvData.Split(Environment.NewLine);
            int ind = 0;
            string[] header_cols = null;
            string[] row_cols = null;
            foreach (var row in rows)
            {
                if (ind == 0)
                {
                    header_cols = row.Split('\t');
                    foreach (var col in header_cols)
                    {
                        // A repeated header name makes Columns.Add throw. Because this is outside
                        // the row try, the exception reaches the caller's catch, and the whole
                        // catalog comes back empty.
                        dt.Columns.Add(col);
                    }
                }
                else
                {
                    try
                    {
                        row_cols = row.Split('\t');
                        if (header_cols.Length == row_cols.Length)
                        {
                            dt.Rows.Add(row_cols);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                ind++;
            }
            return dt;
        }
    }
    /// <summary>
    /// A minimal blocking downloader used by the CPServer download methods. Each DownloadFile call
    /// builds its own HttpClient with Timeout in seconds, waits on the async calls, and writes the
    /// body to fileName. Dispose has nothing to release, so the using blocks around it only scope
    /// the object.
    /// </summary>
    class HttpClientEx : IDisposable
    {
        internal int Timeout { get; set; } = 20;

        public void DownloadFile(Uri address, string fileName)
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(Timeout);
            try
            {
                // Because .Result and .Wait() block on the async calls, timeouts and connection
                // errors surface wrapped in AggregateException, while EnsureSuccessStatusCode
                // throws HttpRequestException directly.
                var response = httpClient.GetAsync(address).Result;
                response.EnsureSuccessStatusCode();
                // The file is opened only after a success status, so an error response leaves any
                // existing file untouched. Once the download proceeds, FileMode.Create truncates a
                // previous copy.
                using var downloadStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                response.Content.CopyToAsync(downloadStream).Wait();
            }
            catch (Exception)
            {
                throw;
            }
        }
        public void Dispose()
        {

        }
    }
}
