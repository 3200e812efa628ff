/*
 * Loads Avalonia bitmaps from packaged assets or over HTTP.
 */
using System.Net.Http;
using Avalonia.Media.Imaging;
using System.Threading.Tasks;
using System;
using Avalonia.Platform;

namespace elvezo
{
    public static class ImageHelper
    {
        public static Bitmap LoadFromResource(Uri resourceUri)
        {
            return new Bitmap(AssetLoader.Open(resourceUri));
        }

        public static async Task<Bitmap> LoadFromWeb(Uri url)
        {
            // A new client is created for each call and disposed when the method ends.
            using var httpClient = new HttpClient();

            try
            {
                var response = await httpClient.GetAsync(url);
                // A non-success status throws here and, like a network failure, ends in the catch
                // returning null; errors from decoding the Bitmap still propagate.
                response.EnsureSuccessStatusCode();

                var stream = await response.Content.ReadAsByteArrayAsync();
                return new Bitmap(new System.IO.MemoryStream(stream));
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine($"An error occurred while downloading image '{url}' : {e.Message}");
                return null;
            }
        }
    }
}
