/*
 * Wraps a JSON HTTP API whose root comes from CPManager.ServerUrl under the "pse" key. One
 * HttpClient, built in the constructor, carries every request. Each method builds a fresh request
 * with a pse-api-key header, and the library, sound and search calls also add a pse-user-key
 * header. Search and sound bodies are built as JSON text by string concatenation, with each caller
 * value passed through JsonText so quotes and control characters stay escaped. Public methods
 * report failure through return values instead of exceptions: an empty string, null, false or a
 * (false, message) pair, depending on the method.
 */
using elvezo.Helper;
using elvezo.Model;
using Newtonsoft.Json;
using System.Net;
using static elvezo.Helper.Utils;

namespace elvezo.CPM
{
    internal class PSEServer
    {
        /// <summary>
        /// Expression-bodied, so it is evaluated on every access and each request uses whatever
        /// CPManager.ServerUrl returns at that moment, not a value cached at construction.
        /// </summary>
        private static string BASE_URL => CPManager.ServerUrl("pse", "https://partner.prosoundeffects.com");
        /// <summary>
        /// Created once in the constructor and shared by all methods. Its default headers are not
        /// changed after construction, so per-call credentials go on each HttpRequestMessage
        /// instead.
        /// </summary>
        private HttpClient _httpClient;

        public PSEServer()
        {
                HttpClientHandler handler = new HttpClientHandler();
                handler.Proxy = null; // Bypass default system proxy
                handler.UseProxy = false; // Disable proxy usage

                _httpClient = new HttpClient(handler);
                _httpClient.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                // Applies to every call on this client. A call that also passes its own token is
                // cancelled by whichever limit runs out first, and the resulting cancellation
                // lands in that method's TaskCanceledException or OperationCanceledException
                // handler.
                _httpClient.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Fetches url and saves the body to destPath. Returns true when the file is written or
        /// already exists, and false on a non-success status, a timeout or any other exception.
        /// Because of the existence check, a file left by an earlier call is never fetched again or
        /// checked.
        /// </summary>
        public async Task<bool> DownloadWaveFromData(string url, string destPath)
        {
            try
            {
                if (File.Exists(destPath))
                {
                    // Skip download if the file already exists
                    return true;
                }

                var uri = new Uri(url);
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    // Set timeout to 3 seconds
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    {
                        // TaskCanceledException from either the 3-second token or the client's
                        // 10-second Timeout derives from OperationCanceledException, so both end
                        // in the timeout branch below.
                        var response = await _httpClient.SendAsync(request, cts.Token);
                        if (!response.IsSuccessStatusCode)
                        {
                            Utils.DeepLogWrite("DownloadWaveFromData: Server returned " + response.StatusCode + " for URL: " + url);
                            return false;
                        }
                        string content = await response.Content.ReadAsStringAsync();
                        if(content != null)
                        {
                            using (TextWriter fs = new StreamWriter(destPath))
                            {
                                fs.Write(content);
                                fs.Flush();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite("DownloadWaveFromData: Request timed out after 3 seconds for URL: " + url);
                return false;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("DownloadWaveFromData: Error downloading from " + url + " - " + ex.Message);
                return false;
            }
            // Reached only when the content check fails, and in that case no file is created.
            return false;
        }

        /// <summary>
        /// GETs the Authorize endpoint with the API key and returns the raw response body whatever
        /// the status code, or an empty string if sending or reading throws.
        /// </summary>
        public async Task<string> GetPSEAuthorizeUrl(string apiKey)
        {
            try
            {
                string url = $"{BASE_URL}/Authorize";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);

                // An empty body tagged application/json is attached, so this GET also carries a
                // Content-Type header.
                request.Content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                var res = await _httpClient.SendAsync(request);
                string resString = await res.Content.ReadAsStringAsync();

                return resString;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Requests the Authenticate endpoint with only the escaped clientId in the query and no
        /// key header. A null clientId makes Uri.EscapeDataString throw, and the catch turns that
        /// into an empty string.
        /// </summary>
        public async Task<string> GetAuthenticateUrl(string clientId)
        {
            try
            {
                string url = $"{BASE_URL}/Authenticate?clientId={Uri.EscapeDataString(clientId)}";

                var res = await _httpClient.GetAsync(url);
                return await res.Content.ReadAsStringAsync();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Same shape as GetAuthenticateUrl but against Identify and with the API key header. The
        /// body is returned unparsed, error responses included.
        /// </summary>
        public async Task<string> GetIdentify(string clientId, string apiKey)
        {
            try
            {
                string url = $"{BASE_URL}/Identify?clientId={Uri.EscapeDataString(clientId)}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("pse-api-key", apiKey);

                var res = await _httpClient.SendAsync(request);
                return await res.Content.ReadAsStringAsync();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns (true, body) only when the body is non-empty. A 401 gives (false,
        /// "Unauthorized"), any other status with an empty body gives (false, ""), and an exception
        /// gives (false, its message). A non-empty body from a status other than 401 still comes
        /// back with true.
        /// </summary>
        public async Task<(bool, string)> GetPSELibraries(string apiKey, string userKey)
        {
            try
            {
                string url = $"{BASE_URL}/Library";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);
                request.Headers.Add("pse-user-key", userKey);

                request.Content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                var res = await _httpClient.SendAsync(request);
                // Checked before the body is read, so the caller gets the status name instead of
                // the server's error text.
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return (false, res.StatusCode.ToString());
                }
                string resString = await res.Content.ReadAsStringAsync();
                if(resString.Length > 0)
                {
                    return (true, resString);
                }
            }
            catch(Exception ex)
            {
                return (false, ex.Message);
            }
            return (false, "");
        }

        /// <summary>
        /// Posts a batch lookup in which ids[i] is paired with libIds[i]. libIds must hold at least
        /// as many entries as ids; otherwise the index throws, and the general catch logs it and
        /// returns null.
        /// </summary>
        public async Task<string> GetPSESoundsFromId(List<string> ids, List<string> libIds, string apiKey, string userKey)
        {
            try
            {
                string url = $"{BASE_URL}/Sounds";

                string query_string = "{\"sounds\": [";

                // Example: ids ["a","b"] with libIds ["1","2"] gives {"sounds": [{ "soundId": "a",
                // "libraryId": "1" },{ "soundId": "b", "libraryId": "2" }] }. An empty ids list
                // gives {"sounds": [] }.
                for(int i = 0; i < ids.Count; i++)
                {
                    var id = ids[i];
                    var libId = libIds[i];
                    query_string += (i > 0 ? "," : "") + "{ \"soundId\": " + JsonText(id) + ", \"libraryId\": " + JsonText(libId) + " }";
                }

                query_string += "] }";

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);
                request.Headers.Add("pse-user-key", userKey);

                request.Content = new StringContent(query_string, System.Text.Encoding.UTF8, "application/json");

                var res = await _httpClient.SendAsync(request);
                string resString = await res.Content.ReadAsStringAsync();

                return resString;
            }
            catch(TaskCanceledException)
            {
                // Cancellation, including the client's 10-second timeout, returns null without
                // logging. Other failures are logged first and also return null.
                return null;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetSoundFromId Error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Searches within one library, or asks for a further page when continuationToken is
        /// non-empty. searchWord gets a trailing "*" and a libraryId filter is always included.
        /// extraValuePairs may add category, subCategory or channelNumber filters, and keys other
        /// than "category", "subcategory" and "channels" are ignored. Returns the raw body, or null
        /// on cancellation or error.
        /// </summary>
        public async Task<string> GetPSESearchForLibrary(CancellationTokenSource cts, string searchWord, List<KeyValuePair<string, string>> extraValuePairs , string queryType, string libId, string apiKey, string userKey, int limits, string continuationToken = "")
        {
            try
            {
                string url = $"{BASE_URL}/Search";
                string query_string = "{\"query\": " + JsonText(searchWord + "*") + "," +
                    "\"queryType\": " + JsonText(queryType) + "," ;

                List <string> filters = new List<string>();
                filters.Add("{\"Key\": \"libraryId\", \"Value\": " + JsonText(libId) + ", \"Op\": \"in\"}");

                if (extraValuePairs != null && extraValuePairs.Count > 0)
                {
                    foreach(KeyValuePair<string, string> kvp in extraValuePairs)
                    {
                        if(kvp.Key == "category")
                        {
                            // The value is lower-cased and then each space-separated word is
                            // capitalized, so "DOOR wood" becomes "Door Wood". A null value throws
                            // here and ends in the logging catch.
                            filters.Add("{\"Key\": \"category\", \"Value\": " + JsonText(CapitalizeFirstLetter(kvp.Value.ToLower())) + ", \"Op\": \"in\"}");
                        }
                        else if(kvp.Key == "subcategory")
                        {
                            // The incoming key is "subcategory", but the filter key sent is
                            // "subCategory".
                            filters.Add("{\"Key\": \"subCategory\", \"Value\": " + JsonText(CapitalizeFirstLetter(kvp.Value.ToLower())) + ", \"Op\": \"in\"}");
                        }else if (kvp.Key == "channels")
                        {
                            // The value is sent unchanged as a JSON string with the "=" operator.
                            filters.Add("{\"Key\": \"channelNumber\", \"Value\": " + JsonText(kvp.Value) + ", \"Op\": \"=\"}");
                        }
                    }
                }
                // The libraryId filter added above makes this branch always taken in this method.
                if (filters.Count > 0)
                {
                    query_string += "\"Filters\": [" + string.Join(",", filters.ToArray()) + "],";
                }

                // Example: searchWord "door", queryType "q", libId "L1", one category pair "DOOR
                // wood" and limits 50 give {"query": "door*","queryType": "q","Filters": [{"Key":
                // "libraryId", "Value": "L1", "Op": "in"},{"Key": "category", "Value": "Door
                // Wood", "Op": "in"}],"pageSize": 50}.
                query_string += "\"pageSize\": " + limits.ToString() + "}";

                // A continuation token replaces the whole body built above, so query, filters and
                // pageSize are not sent with follow-up pages.
                if (continuationToken != "")
                {
                    // SerializeObject on a string gives the same quoted, escaped JSON string form
                    // that JsonText produces.
                    var transformedContToken = Newtonsoft.Json.JsonConvert.SerializeObject(continuationToken);
                    query_string = "{ \"continuationToken\": " + transformedContToken + "}";
                }

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);
                request.Headers.Add("pse-user-key", userKey);
                request.Content = new StringContent(query_string, System.Text.Encoding.UTF8, "application/json");

                // Cancelling cts from the caller aborts the send and ends in the
                // TaskCanceledException branch, which returns null.
                var res = await _httpClient.SendAsync(request, cts.Token);

                string resString = await res.Content.ReadAsStringAsync();

                return resString;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetPSESearchForLibrary Error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Turns a value into a quoted, escaped JSON string literal. Null is treated as empty and
        /// gives a pair of quote characters.
        /// </summary>
        private static string JsonText(string value)
        {
            return JsonConvert.ToString(value ?? "");
        }

        /// <summary>
        /// Upper-cases the first character of each space-separated word and rejoins the words with
        /// single spaces, so "  sci  fi " becomes "Sci Fi". Null or empty input is returned
        /// unchanged, and input of only spaces returns an empty string. Only spaces split words, so
        /// "sci-fi" becomes "Sci-fi".
        /// </summary>
        private string CapitalizeFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            List<string> res = new List<string>();
            foreach (string w in input.Split(" ", StringSplitOptions.RemoveEmptyEntries)) {
                res.Add(Char.ToUpper(w[0]) + w.Substring(1));
            }
            return string.Join(" ", res);
        }

        /// <summary>
        /// Searches across libraries. It has an optional library-name filter in place of
        /// GetPSESearchForLibrary's mandatory libraryId filter, and no continuation support. limits
        /// defaults to 4000 and is sent as pageSize. Returns the raw body, or null on cancellation
        /// or error.
        /// </summary>
        public async Task<string> GetPSESearch(CancellationTokenSource cts, string searchWord, string queryType, string apiKey, string userKey, int limits = 4000, List<KeyValuePair<string, string>> extraValuePairs = null)
        {
            try
            {
                string url = $"{BASE_URL}/Search";
                string query_string = "{\"query\": " + JsonText(searchWord + "*") + "," +
                    "\"queryType\": " + JsonText(queryType) + ",";

                // With no extra pairs, or none with a recognised key, the body carries only query,
                // queryType and pageSize.
                if (extraValuePairs != null && extraValuePairs.Count > 0)
                {
                    List<string> filters = new List<string>();
                    foreach (KeyValuePair<string, string> kvp in extraValuePairs)
                    {
                        if (kvp.Key == "category")
                        {
                            // Quotes are stripped and only the first comma-separated entry is
                            // kept, so a value of "Ambience","Nature" becomes Ambience after
                            // lower-casing and capitalizing. Split always returns at least one
                            // element.
                            string[] values = kvp.Value.Replace("\"", "").Split(",");
                            if (values.Length > 0)
                            {
                                filters.Add("{\"Key\": \"category\", \"Value\": " + JsonText(CapitalizeFirstLetter(values[0].ToLower())) + ", \"Op\": \"in\"}");
                            }
                        }
                        else if (kvp.Key == "subcategory")
                        {
                            string[] values = kvp.Value.Replace("\"", "").Split(",");
                            if (values.Length > 0)
                            {
                                filters.Add("{\"Key\": \"subCategory\", \"Value\": " + JsonText(CapitalizeFirstLetter(values[0].ToLower())) + ", \"Op\": \"in\"}");
                            }
                        }else if (kvp.Key == "library")
                        {
                            // The library name is only lower-cased, not capitalized, and uses the
                            // "*" operator instead of "in".
                            filters.Add("{\"Key\": \"library\", \"Value\": " + JsonText(kvp.Value.ToLower()) + ", \"Op\": \"*\"}");
                        }
                        else if (kvp.Key == "channels")
                        {
                            filters.Add("{\"Key\": \"channelNumber\", \"Value\": " + JsonText(kvp.Value) + ", \"Op\": \"=\"}");
                        }
                    }
                    if(filters.Count > 0)
                    {
                        query_string += "\"Filters\": [" + string.Join(",", filters.ToArray()) + "],";
                    }
                }

                query_string += "\"pageSize\": " + limits.ToString() + "}";

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);
                request.Headers.Add("pse-user-key", userKey);
                request.Content = new StringContent(query_string, System.Text.Encoding.UTF8, "application/json");

                var res = await _httpClient.SendAsync(request, cts.Token);

                string resString = await res.Content.ReadAsStringAsync();

                return resString;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetPSESearch Error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// GETs the UCS/All endpoint with just the API key and returns the raw body. Every
        /// exception, cancellation included, is logged and gives null.
        /// </summary>
        public async Task<string> GetPSEUSCAll(string apiKey)
        {
            try
            {
                string url = $"{BASE_URL}/UCS/All";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("accept", "application/json");
                request.Headers.Add("pse-api-key", apiKey);

                var res = await _httpClient.SendAsync(request);

                string resString = await res.Content.ReadAsStringAsync();

                return resString;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetPSEUSCAll Error: " + ex.Message);
            }
            return null;
        }
    }
}
