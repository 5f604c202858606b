/*
 * Keeps clinic files in two places: an Azure Blob Storage container named by the clinic's provider
 * settings, and a local copy under the app's wwwroot folder that the returned paths point to. An
 * upload writes the local copy first, then replaces any blob of the same name and returns both
 * locations. A download refreshes the local copy from the blob when it is missing or older than
 * thirty minutes, and hands back a read stream over it. Deleting removes the blob and then the
 * local copy. Building a URL runs a download first, so the local file exists before its address is
 * given out, and failures inside each method's main try block are logged and turned into null or
 * false.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Chronicle.Services;
using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using DraleTecModel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRex.DraleTecFile.Services
{
    public class AzureService : BaseCommonHelper, IAzureService
    {
        private readonly BlobServiceClient _blobServiceClient;
        /// <summary>
        /// One client, built from the AzureConnectionString connection string, serves every
        /// container, and the per-clinic container name is looked up again on each call.
        /// </summary>
        public AzureService(
        DraleTecContext context,
        IExternalApiLoggingService externalLogService,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor,
        IConfiguration configuration,
        IWebHostEnvironment env) : base(context, externalLogService, errorLogger, httpContextAccessor)
        {
            // Points the inherited _localFolder at the wwwroot folder under the app's content
            // root.
            _localFolder = Path.Combine(env.ContentRootPath, "wwwroot");
            var connectionString = configuration.GetConnectionString("AzureConnectionString");
            _blobServiceClient = new BlobServiceClient(connectionString);
        }
        /// <summary>
        /// Returns null without touching storage when the clinic has no container name configured,
        /// and also when any step inside the try fails; on success, Path is the local copy's
        /// relative path and BackupPath is the blob name.
        /// </summary>
        public async Task<FileData?> UploadToAzure(DTOUploadFile model, string partType, int clinicId)
        {
            var containerName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(containerName))
            {
                return null;
            }

            // The incoming stream is buffered to a temp file, which feeds the local copy, and the
            // same stream is reused for the Azure upload below, where its position is read and
            // reset.
            var tempFilePath = await BaseCommonHelper.SaveStreamToTempFileAsync(model.FileStream);
            var extension = Path.GetExtension(model.OriginalFileName);
            // The GUID makes every upload a new blob name, and only the extension of the original
            // name is kept; e.g. clinic 7, part type "xray", DataId 42 and "scan.pdf" give
            // "7_xray_42_<guid>.pdf".
            var newFileName = $"{clinicId}_{partType}_{model.DataId}_{Guid.NewGuid()}{extension}";
            try
            {
                CopyTempFileToLocal(
                    tempFilePath,
                    newFileName,
                    clinicId,
                    partType,
                    model.DataId);
                // The temp file is only an intermediate copy and is removed as soon as the local
                // copy exists.
                File.Delete(tempFilePath);
                var container = _blobServiceClient.GetBlobContainerClient(containerName);

                // Create container if is not exists
                var containerResult = await container.CreateIfNotExistsAsync(PublicAccessType.None);

                // A newly created container stays private: its files are served from the local copy
                if (containerResult != null && containerResult.GetRawResponse().Status == 201)
                {
                    await container.SetAccessPolicyAsync(PublicAccessType.None);
                }

                var blob = container.GetBlobClient(newFileName);

                // If blob exists then delete first to override
                await blob.DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots);

                // Reading the stream into the temp file may have moved its position, so it is
                // rewound; a non-zero position would upload only the remaining bytes.
                if (model.FileStream.Position != 0)
                {
                    model.FileStream.Position = 0;
                }
                // The content type comes from the original name's extension and is stored on the
                // blob, where DownloadFromAzure later reads it on a fresh download.
                await blob.UploadAsync(
                    model.FileStream,
                    new BlobHttpHeaders
                    {
                        ContentType = BaseCommonHelper.GetMimeType(model.OriginalFileName)
                    });

                // BackupPath is the last segment of the blob URI, which is the blob name that
                // DownloadFromAzure and DeleteFile take as fileName.
                return new FileData
                {
                    Path = BaseCommonHelper.GetRelativePath(
                        GetLocalFilePath(
                            newFileName,
                            clinicId,
                            partType,
                            model.DataId)),
                    BackupPath = Path.GetFileName(blob.Uri.ToString())
                };
            }
            catch (Exception ex)
            {
                // File.Delete does not throw when the temp file was already removed before the
                // failure, and DeleteLocalFile then removes the local copy made earlier, so a
                // failed upload leaves no local copy behind.
                File.Delete(tempFilePath);
                DeleteLocalFile(
                    newFileName,
                    clinicId,
                    partType,
                    model.DataId);

                await LogError(ex, model);
                return null;
            }
        }

        // Dictionary to keep per-file locks, because several requests can download one file at the same time.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

        /// <summary>
        /// Serves the blob through a local cache file at GetLocalFilePath, which is reused while
        /// under 30 minutes old and downloaded again otherwise; e.g. a copy written 29 minutes ago
        /// is served as-is, one written 31 minutes ago is fetched again. The caller owns the
        /// returned stream and must dispose it.
        /// </summary>
        public virtual async Task<FileDownloadResult?> DownloadFromAzure(int typeId, string fileName, string partType, int clinicId)
        {
            try
            {
                // Get container setting
                var containerName = GetProviderSettingsAsync(clinicId);
                if (string.IsNullOrEmpty(containerName))
                {
                    return null;
                }

                // Get local file path from helper
                var localPath = GetLocalFilePath(fileName, clinicId, partType, typeId);
                var localDir = Path.GetDirectoryName(localPath);
                // The cache folder is created on demand so the FileStream below can create the
                // file.
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // Setup Cache & FileInfo:
                var cacheTtl = TimeSpan.FromMinutes(30);
                FileInfo fileInfo = new FileInfo(localPath);
                bool cacheExpired = !fileInfo.Exists || (DateTime.UtcNow - fileInfo.LastWriteTimeUtc) > cacheTtl;

                // Determine content type (use a safe default)
                string contentType;

                if (cacheExpired)
                {
                    // Prepare a fresh file: Delete old cache and download new file from Azure to cache
                    // Prevent other thread to overwrite into the same file at the same time by using SemaphoreSlim as a Lock.
                    var fileLock = _fileLocks.GetOrAdd(localPath, _ => new SemaphoreSlim(1, 1));
                    // Only one request per local path downloads at a time; the others wait here
                    // asynchronously instead of blocking a thread.
                    await fileLock.WaitAsync();

                    try
                    {
                        // Refresh re-reads the file state after the wait, because another request
                        // may have written the cache meanwhile; the age test is repeated so that
                        // fresh copy is not downloaded again.
                        fileInfo.Refresh();
                        if (!fileInfo.Exists || (DateTime.UtcNow - fileInfo.LastWriteTimeUtc) > cacheTtl)
                        {
                            // Get Container
                            var container = _blobServiceClient.GetBlobContainerClient(containerName);
                            // Get Blob/File
                            var blob = container.GetBlobClient(fileName);

                            // download the content
                            var azureDownloadResult = await blob.DownloadAsync();
                            // Disposing the download response at the end of this scope releases
                            // its network stream once the copy is done.
                            using var azureDownload = azureDownloadResult.Value;


                            // Try to use the blob's content type if available, otherwise fallback to helper
                            contentType = azureDownloadResult.Value.ContentType ?? BaseCommonHelper.GetMimeType(fileName);

                            // Save to cache with timeout protection
                            using var cacheCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                            // The FileStream must be in `using`, because if not it's be a resource memory leaks.
                            // The FileOptions.Asynchronous must be the way prevent download request from being block, or other endpoints can't working.
                            try
                            {
                                await using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                {
                                    // cacheCts cancels the copy after 30 seconds; the cancellation
                                    // exception passes through the catch below to the outer catch,
                                    // which logs it and returns null.
                                    await azureDownloadResult.Value.Content.CopyToAsync(fileStream, cacheCts.Token);
                                }
                            }
                            catch
                            {
                                // A failed or timed-out copy leaves no partial file to be served as fresh.
                                File.Delete(localPath);
                                // Rethrowing sends the failure to the outer catch, so the caller
                                // gets null rather than a stream over a missing file.
                                throw;
                            }
                        }
                        else
                        {
                            // Someone else completed the cache while we waited, just use the file
                            contentType = BaseCommonHelper.GetMimeType(fileName);
                        }
                    }
                    finally
                    {
                        // Save Memory, Always release lock and remove old lock if file download already complete.
                        fileLock.Release();
                        // Removing the entry keeps the dictionary from holding one semaphore for
                        // every file ever downloaded; a later request adds a new one.
                        _fileLocks.TryRemove(localPath, out _);
                    }
                }
                else
                {
                    // A cache hit does not contact the blob, so the content type comes from the
                    // file name's extension.
                    contentType = BaseCommonHelper.GetMimeType(fileName);
                }

                // Open the file for streaming with SequentialScan & Asynchronous to speed up.
                var stream = new FileStream(
                    localPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous
                );

                // The stream is left open for the caller; FileShare.ReadWrite lets several
                // requests read the same cached file at once.
                var result = new FileDownloadResult
                {
                    Stream = stream,
                    ContentType = contentType,
                    FileDownloadName = fileName
                };

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing blob, a timed-out copy or a file error, is logged
                // with the file name and reported as null.
                await LogError(ex, fileName);
                return null;
            }
        }
        /// <summary>
        /// Deletes the blob and its snapshots before the local copy, so an Azure failure leaves the
        /// local copy in place; returns false when no container is configured or a step throws.
        /// </summary>
        public virtual async Task<bool> DeleteFile(int typeId, string fileName, string partType, int clinicId)
        {
            var containerName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(containerName))
            {
                return false;
            }

            try
            {
                var container = _blobServiceClient.GetBlobContainerClient(containerName);
                var blob = container.GetBlobClient(fileName);
                // DeleteIfExistsAsync treats an already missing blob as success, so deleting twice
                // still returns true.
                await blob.DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots);
                
                DeleteLocalFile(
                    fileName,
                    clinicId,
                    partType,
                    typeId);
                
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, fileName);
                return false;
            }
        }
        /// <summary>
        /// Returns a URL to the local copy only after DownloadFromAzure has reached the blob or a
        /// fresh cache; a record with no BackupPath, or a failed download, yields null.
        /// </summary>
        public async Task<string?> GetURLByFileID(
            PatientFileViewModel model,
            HttpRequest request,
            string partType,
            int clinicId)
        {
            try
            {
                FileDownloadResult downloadResult;
                if (!String.IsNullOrEmpty(model.BackupPath))
                {
                    // PatientId is passed as the typeId used to build the local path, and
                    // BackupPath as the blob name.
                    downloadResult = await DownloadFromAzure(
                        model.PatientId,
                        model.BackupPath,
                        partType,
                        clinicId);
                }
                else
                {
                    downloadResult = null;
                }

                if (downloadResult == null)
                {
                    return null;
                }
                // Only the refreshed cache file is needed here, so the returned stream is closed
                // at once to release the file handle.
                downloadResult.Stream.Dispose();

                // Backslashes become URL slashes, e.g. "7\\xray\\a.pdf" becomes "7/xray/a.pdf"; a
                // null Path leaves only the scheme and host in the URL.
                var path = model.Path?.Replace("\\", "/");

                // The URL uses the current request's scheme and host, so it points at whichever
                // host served this request.
                var url = $"{request.Scheme}://{request.Host}/{path}";
                return url;
            }
            catch (Exception ex)
            {
                await LogError(ex, model.PatientFileId);
                return null;
            }
        }
    }
}
