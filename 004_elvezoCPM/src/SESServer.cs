/*
 * Talks to a second HTTP API rooted at CPManager.ServerUrl under the "ses" key, sending
 * form-encoded bodies. Credentials are not attached per request. Each method writes the
 * Authorization header, and for the data calls the Accept header, into the shared HttpClient's
 * DefaultRequestHeaders, so the header in force is whatever the latest call set. OnRefreshToken
 * and DownloadWaveFromData set neither header, so they send whatever Authorization a previous call
 * left. Most methods print the status, and often the body, to the console and return the raw body,
 * with an empty string or false on exceptions.
 */
using elvezo.Helper;
using elvezo.Model;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Headers;
using static elvezo.Helper.Utils;

namespace elvezo.CPM
{
    public class SESServer
    {
        /// <summary>
        /// Evaluated on every access, so each call reads CPManager.ServerUrl afresh.
        /// </summary>
        private static string BASE_URL => CPManager.ServerUrl("ses", "https://api.soundeffectssearch.com");
        /// <summary>
        /// No Timeout is set here, so the HttpClient default of 100 seconds applies unless a call
        /// passes its own token.
        /// </summary>
        private HttpClient _httpClient;

        public SESServer()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.Proxy = null; // Bypass default system proxy
            handler.UseProxy = false; // Disable proxy usage

            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// Posts a registration form in which password is repeated as password_confirm. first_name
        /// and last_name default to empty strings and are still sent. Returns the body whatever the
        /// status, or an empty string if the post throws.
        /// </summary>
        public async Task<string> OnRegister(string user, string password, string email, string first_name = "", string last_name = "")
        {
            string url = BASE_URL + "/oauth/register";
            
            // Because it is set on the shared default headers, this Basic credential stays in
            // place for later calls until another method replaces it.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", "YOUR_BASIC_AUTH_CREDENTIALS");

            var farguments = new FormUrlEncodedContent(
            [
                new("username", user),
                new("first_name", first_name),
                 new("last_name", last_name),
                new("email", email),
                new("password", password),
                new("password_confirm", password)
            ]);

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(url, farguments);
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                Console.WriteLine("Response:");
                Console.WriteLine(resContent);
                return resContent;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Posts a password-grant form with email as the username. token is used unchanged as the
        /// Basic parameter; this method does no encoding.
        /// </summary>
        public async Task<string> OnLogin(string email, string password, string token)
        {
            string url = BASE_URL + "/oauth/login";

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);

            var farguments = new FormUrlEncodedContent(
            [
                new("grant_type", "password"),
                new("username", email),
                new("password", password)
            ]);

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(url, farguments);
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                return resContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Posts a refresh_token grant without touching the Authorization header. The request
        /// therefore carries whatever OnRegister, OnLogin or a Bearer call last left there.
        /// </summary>
        public async Task<string> OnRefreshToken(string token)
        {
            string url = BASE_URL + "/oauth/refreshToken";

            var farguments = new FormUrlEncodedContent(
            [
                new("grant_type", "refresh_token"),
                new("refresh_token", token),
            ]);

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(url, farguments);
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                return resContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns (IsSuccessStatusCode, body), so an error body comes back with false. An
        /// exception gives (false, "").
        /// </summary>
        public async Task<(bool, string)> GetLibraries(string token)
        {
            string url = BASE_URL + "/libraries";

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("*/*");

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                bool resultCode = response.IsSuccessStatusCode;
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                Console.WriteLine("Response:");
                Console.WriteLine(resContent);
                return (resultCode, resContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return (false, "");
        }

        /// <summary>
        /// Looks up one sound by id and library. Cancelling cts raises an exception that the
        /// general handler catches, so cancellation and failure both return an empty string.
        /// </summary>
        public async Task<string> GetSounds(CancellationTokenSource cts, string soundId, string libraryId, string token)
        {
            string url = BASE_URL + "/sounds";

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("*/*");

            var farguments = new FormUrlEncodedContent(
            [
                new("id", soundId),
                new("libraryId", libraryId)
            ]);

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(url, farguments, cts.Token);
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                Console.WriteLine("Response:");
                Console.WriteLine(resContent);
                return resContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Works like PSEServer.DownloadWaveFromData, except that the body is read as bytes and
        /// written unchanged, the limit is 10 seconds, and a non-success status returns false
        /// without logging.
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
                    // Set timeout to 10 seconds
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        // Sent with whatever Authorization and Accept defaults the previous call
                        // left on the shared client.
                        var response = await _httpClient.SendAsync(request, cts.Token);
                        if (!response.IsSuccessStatusCode)
                        {
                            return false;
                        }
                        byte[] content = await response.Content.ReadAsByteArrayAsync();
                        if (content != null)
                        {
                            using (Stream fs = new FileStream(destPath, FileMode.Create))
                            {
                                fs.Write(content, 0, content.Length);
                                fs.Flush();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite("DownloadWaveFromData: Request timed out after 10 seconds for URL: " + url);
                return false;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("DownloadWaveFromData: Error downloading from " + url + " - " + ex.Message);
                return false;
            }
            return false;
        }


        /// <summary>
        /// Posts the query as a single form field under a Bearer token. Cancellation and errors
        /// both give an empty string.
        /// </summary>
        public async Task<string> GetSearch(CancellationTokenSource cts, string query, string token)
        {
            string url = BASE_URL + "/search";
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("*/*");

            var farguments = new FormUrlEncodedContent(
            [
                new("query", query)
            ]);

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(url, farguments, cts.Token);
                string resContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
                Console.WriteLine("Response:");
                Console.WriteLine(resContent);
                return resContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return "";
        }
    }
}
