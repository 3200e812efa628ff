/*
 * Calls a store's REST routes synchronously, blocking on each task's Result, and turns every
 * failure into null or an empty string. _url comes from CPManager.ServerUrl under the "wp" key,
 * but GetMailjetMetadata uses its own fixed absolute address. The u and p fields fetched there are
 * decrypted with a key that GetNeeded derives from a byte array at run time.
 */
using elvezo.Helper;
using elvezo.Model;
using Newtonsoft.Json;

namespace elvezo.CPM
{
    internal class WPServer
    {
        private HttpClient _httpClient;
        private static string _url => CPManager.ServerUrl("wp", "https://www.vendor-shop.example/index.php/wp-json/cp");

        public WPServer()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.Proxy = null; // Bypass default system proxy
            handler.UseProxy = false; // Disable proxy usage

            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// user_id and nonce go into the query unescaped, and any response containing "nouser"
        /// gives null. u and p are each prefixed with "Encrypted - " before Encryption.Decrypt, and
        /// only those two fields are carried into the returned model.
        /// </summary>
        public MailjetModel GetMailjetMetadata(string user_id, string nonce)
        {
            try
            {
                var uri = new Uri(String.Format("https://www.vendor-shop.example/wp-json/cp/getmailjetmetadata?user_id={0}&nonce={1}", user_id, nonce));
                var res = _httpClient.GetStringAsync(uri).Result;
                if (!res.Contains("nouser"))
                {
                    MailjetModel mailjet = JsonConvert.DeserializeObject<MailjetModel>(res);
                    string user = Encryption.Decrypt("Encrypted - " + mailjet.u, GetNeeded());
                    string pass = Encryption.Decrypt("Encrypted - " + mailjet.p, GetNeeded());
                    return new MailjetModel() { u = user, p = pass };
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Returns the purchase list without any entry whose SKU contains "-000". Returns null when
        /// the body contains "error" or "nouser", or when anything throws, including a null list.
        /// Matches are gathered first and removed in a second loop, because removing from a List
        /// during its foreach throws.
        /// </summary>
        public PurchasedCPList? GetPurchasedList(string userId)
        {
            try
            {
                var uri = new Uri(String.Format("{0}/cloudpacks_g?user_id={1}",_url, userId));
                var res = _httpClient.GetStringAsync(uri).Result;
                if (!res.Contains("error") && !res.Contains("nouser"))
                {
                    PurchasedCPList purchasedList = JsonConvert.DeserializeObject < PurchasedCPList > (res);
                    List<PurchasedCPModel> toRemove = new List<PurchasedCPModel>();
                    foreach(PurchasedCPModel item in purchasedList.cloudpacks)
                    {
                        if (item.SKU.Contains("-000"))
                        {
                            toRemove.Add(item);
                        }

                    }
                    foreach(PurchasedCPModel item in toRemove)
                    {
                        purchasedList.cloudpacks.Remove(item); 
                    }
                    return purchasedList;
                }

            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Returns the raw body for the escaped code. GetStringAsync throws on a non-success
        /// status, so such responses end as an empty string.
        /// </summary>
        public string ActivateLicense(string code)
        {
            try
            {
                var uri = new Uri(String.Format("{0}/activate_license?code={1}", _url, Uri.EscapeDataString(code)));
                return _httpClient.GetStringAsync(uri).Result;
            }
            catch
            {

            }
            return "";
        }

        /// <summary>
        /// Each byte from the last down to index 1 is XORed with the byte before it. The loop runs
        /// backwards so that the earlier byte is still unmodified when it is used. The first byte
        /// is then XORed with 0x80, and the array is decoded as UTF-8.
        /// </summary>
        private string GetNeeded()
        {
            byte[] carray = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // encoded key bytes placeholder

            for (int i = carray.Length - 1; i > 0; --i)
            {
                carray[i] = (byte)(carray[i] ^ carray[i - 1]);
            }
            carray[0] = (byte)(carray[0] ^ 0x80);

            return System.Text.Encoding.UTF8.GetString(carray);
        }
    }
}
