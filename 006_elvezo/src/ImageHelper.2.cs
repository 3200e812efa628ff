/*
 * Loads Avalonia bitmaps either from an application asset URI through AssetLoader or by
 * downloading them over HTTP. LoadFromWeb reads the whole response into memory and builds the
 * bitmap from a MemoryStream. A failed request or a non-success status returns null; any other
 * exception propagates to the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace elvezo;

public static class ImageHelper
{
    public static Bitmap LoadFromResource(Uri resourceUri)
    {
        return new Bitmap(AssetLoader.Open(resourceUri));
    }
    
    public static async Task<Bitmap?> LoadFromWeb(Uri url)
    {
        // A new HttpClient is created for each call and disposed when the method returns.
        using var httpClient = new HttpClient();

        try
        {
            using var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var imageBytes = await response.Content.ReadAsByteArrayAsync();

            // Ensure the data stream remains open for Avalonia's Bitmap
            var memoryStream = new MemoryStream(imageBytes);
            return new Bitmap(memoryStream);
        }
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"An error occurred while downloading image '{url}' : {ex.Message}");
            return null;
        }
    }
}
