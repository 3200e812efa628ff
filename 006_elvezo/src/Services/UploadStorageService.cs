/*
 * Uploads local files to a bucket on an S3-compatible service and checks that the bucket can be
 * reached, using one AmazonS3Client built in the constructor. The constructor picks the endpoint
 * from the provider and region unless ELVEZO_S3_URL is set. UploadFileAsync and
 * TestConnectionAsync then share that client until Dispose releases it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using elvezo.Helper;
using elvezo.ViewModels.Tools;

namespace elvezo.Services;

/// <summary>
/// Upload service for S3-compatible storage providers
/// Supports: Wasabi, AWS S3, Google Cloud Storage
/// </summary>
public class UploadStorageService : IDisposable
{
    private readonly IAmazonS3 _client;
    private readonly string _bucketName;

    public UploadStorageService(
        StorageProviderType provider,
        string accessKey,
        string secretKey,
        string bucketName,
        string region,
        bool useManagedStorage)
    {
        _bucketName = bucketName;
        
        // ELVEZO_S3_URL points the uploads at another S3-compatible endpoint (a local stand-in), by bucket path.
        string endpoint = Environment.GetEnvironmentVariable("ELVEZO_S3_URL");
        // Path-style addressing puts the bucket in the URL path instead of the host name; it is
        // turned on for Wasabi and for any override endpoint. Requests time out after ten minutes
        // and the SDK retries each one up to three times.
        var config = new AmazonS3Config
        {
            ServiceURL = string.IsNullOrEmpty(endpoint) ? GetServiceUrl(provider, region) : endpoint,
            ForcePathStyle = provider == StorageProviderType.Wasabi || !string.IsNullOrEmpty(endpoint),
            UseHttp = false,
            Timeout = TimeSpan.FromMinutes(10),
            MaxErrorRetry = 3,
            BufferSize = 65536
        };

        var credentials = new BasicAWSCredentials(accessKey, secretKey);
        _client = new AmazonS3Client(credentials, config);
        
        Utils.DeepLogWrite($"UploadStorageService initialized: provider={provider}, bucket={bucketName}, region={region}");
    }

    /// <summary>
    /// Wasabi treats an empty region and us-east-1 alike, Amazon S3 uses its global host when no
    /// region is given, and Google Cloud ignores region. Any other provider throws
    /// ArgumentException, which escapes the constructor.
    /// </summary>
    private static string GetServiceUrl(StorageProviderType provider, string region)
    {
        return provider switch
        {
            StorageProviderType.Wasabi => string.IsNullOrEmpty(region) || region == "us-east-1" 
                ? "https://s3.wasabisys.com" 
                : $"https://s3.{region}.wasabisys.com",
            StorageProviderType.AmazonS3 => string.IsNullOrEmpty(region) 
                ? "https://s3.amazonaws.com" 
                : $"https://s3.{region}.amazonaws.com",
            StorageProviderType.GoogleCloud => "https://storage.googleapis.com",
            _ => throw new ArgumentException($"Unsupported storage provider: {provider}")
        };
    }

    public async Task<bool> UploadFileAsync(
        string filePath, 
        string s3Key, 
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("File not found", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        Utils.DeepLogWrite($"Upload: uploading {fileInfo.Length} bytes to {s3Key}");

        // The whole file is loaded into memory before sending, so memory use grows with file size;
        // progress receives the SDK's percent done, from 0 to 100.
        byte[] fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        using var memoryStream = new MemoryStream(fileBytes);
        
        var request = new PutObjectRequest
        {
            BucketName = _bucketName,
            Key = s3Key,
            InputStream = memoryStream,
            CannedACL = S3CannedACL.Private,
            UseChunkEncoding = false
        };

        request.StreamTransferProgress += (sender, args) =>
        {
            progress?.Report(args.PercentDone);
        };

        var response = await _client.PutObjectAsync(request, cancellationToken);
        
        // Only a 200 status counts as success; SDK and network errors are not caught and reach the
        // caller as exceptions.
        bool success = response.HttpStatusCode == HttpStatusCode.OK;
        Utils.DeepLogWrite($"Upload: {s3Key} completed with status {response.HttpStatusCode}");
        
        return success;
    }

    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                MaxKeys = 1
            };
            
            // Listing a single key needs valid credentials and access to the bucket; only
            // AmazonS3Exception is turned into false, and other errors propagate.
            await _client.ListObjectsV2Async(request);
            Utils.DeepLogWrite($"Upload: connection test passed");
            return true;
        }
        catch (AmazonS3Exception ex)
        {
            Utils.DeepLogWrite($"Upload: connection test failed - {ex.ErrorCode}: {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
    }
}
