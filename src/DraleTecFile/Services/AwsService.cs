/*
 * Stores clinic files in an S3 bucket chosen per clinic and keeps a copy under the web root.
 * Uploads write to both places. Downloads refresh the local copy from S3 when it is missing or
 * older than thirty minutes, and deletes remove both copies. Each public method first resolves the
 * bucket for the clinic and returns null or false when none is set. The local path is built from
 * the file key, clinic, part type and record id, so upload, download and delete must be given the
 * same four values. Most failures are logged and reported as null or false.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Chronicle.Services;
using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using DraleTecModel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;

namespace BeldaRex.DraleTecFile.Services
{
    public class AwsService : BaseCommonHelper, IAwsService
    {
        private readonly IAmazonS3 _s3Client;
        /// <summary>
        /// Static, so it is shared by every instance. It holds one semaphore per local file path,
        /// so concurrent downloads of the same file refresh it only once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();
        public AwsService(DraleTecContext context, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor,
            IAmazonS3 s3Client, IWebHostEnvironment env) : base(context, externalLogService, errorLogger,
           httpContextAccessor)
        {
            // Local copies live under wwwroot so that the relative Path returned by uploads can be
            // turned into a web URL, as GetURLByFileID does.
            _localFolder = Path.Combine(env.ContentRootPath, "wwwroot");
            _s3Client = s3Client;
        }
        public async Task<FileData> AWSUploadFile(DTOUploadFile model, string partType, int clinicId)
        {
            var bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
                return null;

            var fileTransferUtility = new TransferUtility(_s3Client);
            var tempPath = await SaveStreamToTempFileAsync(model.FileStream);
            string ext = Path.GetExtension(model.OriginalFileName);
            // For clinic 7, part type xray, DataId 12 and a .pdf file, the key is
            // 7_<bucket>_xray_12_<guid>.pdf. The GUID keeps repeated uploads of the same name
            // apart.
            var newFileName = $"{clinicId}_{bucketName}_{partType}_{model.DataId}_{Guid.NewGuid()}{ext}";
            try
            {

                // The local copy is made from the temp file with the same clinic, part type and id
                // that GetLocalFilePath is later given, which yields the path reported in Path.
                CopyTempFileToLocal(tempPath, newFileName, clinicId, partType, model.DataId);

                File.Delete(tempPath);

                var uploadRequest = new TransferUtilityUploadRequest
                {
                    InputStream = model.FileStream,
                    Key = newFileName,
                    BucketName = bucketName,
                    ContentType = GetMimeType(model.OriginalFileName),
                    CannedACL = S3CannedACL.Private
                };

                await fileTransferUtility.UploadAsync(uploadRequest);
                var localPath = GetLocalFilePath(newFileName, clinicId, partType, model.DataId);

                // Path is the local copy relative to the web root. BackupPath is the S3 key, which
                // the download and delete methods expect as fileName.
                return new FileData
                {
                    Path = GetRelativePath(localPath),
                    BackupPath = newFileName
                };
            }

            catch (Exception ex)
            {
                // Undoes every step that may have completed (temp file, local copy, S3 object) so
                // a failed upload leaves nothing behind before returning null.
                File.Delete(tempPath);
                DeleteLocalFile(newFileName, clinicId, partType, model.DataId);
                await fileTransferUtility.S3Client.DeleteObjectAsync(new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = newFileName
                });
                await LogError(ex, model);
                return null;
            }

        }
        public virtual async Task<FileDownloadResult> DownloadAWSFile(int typeId, string fileName, string partType, int clinicId)
        {
            var bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
                return null;
            try
            {
                var localFilePath = GetLocalFilePath(fileName, clinicId, partType, typeId);

                var directory = Path.GetDirectoryName(localFilePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Threshold configuration
                var cacheExpiration = TimeSpan.FromMinutes(30);

                // File existence & freshness check
                var localFileInfo = new FileInfo(localFilePath);
                // A copy written 20 minutes ago is served from disk. One written 45 minutes ago,
                // or one that is absent, is fetched again from S3.
                bool needsDownload =
                    !localFileInfo.Exists ||
                    (DateTime.UtcNow - localFileInfo.LastWriteTimeUtc) > cacheExpiration;

                string contentType;

                if (needsDownload)
                {
                    // Only callers refreshing the same path wait on each other. Different files
                    // download in parallel.
                    var fileLock = _fileLocks.GetOrAdd(localFilePath, _ => new SemaphoreSlim(1, 1));
                    await fileLock.WaitAsync();

                    try
                    {
                        // Double-check inside lock
                        localFileInfo.Refresh();
                        // Another caller may have refreshed the file while this one waited. In
                        // that case the fresh copy is used without downloading again.
                        if (!localFileInfo.Exists || (DateTime.UtcNow - localFileInfo.LastWriteTimeUtc) > cacheExpiration)
                        {
                            // Download AWS Object
                            using var awsResponse = await _s3Client.GetObjectAsync(bucketName, fileName);
                            // S3's stored content type is preferred; when it is absent, the type
                            // is guessed from the file extension.
                            contentType = awsResponse.Headers.ContentType ?? GetMimeType(fileName);

                            // Stream copy with timeout
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                            try
                            {
                                await using var fs = new FileStream(
                                    localFilePath,
                                    FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.None,
                                    bufferSize: 81920,
                                    useAsync: true
                                );

                                // The copy is cancelled after 30 seconds, and the resulting
                                // exception reaches the outer catch after the partial file is
                                // deleted.
                                await awsResponse.ResponseStream.CopyToAsync(fs, bufferSize: 81920, cts.Token);
                            }
                            catch
                            {
                                // A failed or timed-out copy leaves no partial file to be served as fresh.
                                File.Delete(localFilePath);
                                throw;
                            }
                        }
                        else
                        {
                            contentType = GetMimeType(fileName);
                        }
                    }
                    finally
                    {
                        fileLock.Release();
                        // The entry is removed once the refresh ends so the dictionary does not
                        // grow with every file ever downloaded. A later refresh adds a new
                        // semaphore.
                        _fileLocks.TryRemove(localFilePath, out _);
                    }
                }
                else
                {
                    contentType = GetMimeType(fileName);
                }

                // The caller owns this stream and must dispose it. On every path above, the local
                // file exists by this point.
                var stream = new FileStream(
                    localFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    bufferSize: 81920,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous
                );

                return new FileDownloadResult
                {
                    Stream = stream,
                    ContentType = contentType,
                    FileDownloadName = fileName
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, fileName);
                return null;
            }
        }
        public virtual async Task<bool> DeleteAWSFile(int typeId, string fileName, string partType, int clinicId)
        {
            var bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
                return false;
            var fileTransferUtility = new TransferUtility(_s3Client);
            try
            {
                // Delete remote file from AWS S3
                var deleteObjectRequest = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = fileName
                };

                // S3 is deleted first. If that call throws, the local copy is kept and false is
                // returned.
                await fileTransferUtility.S3Client.DeleteObjectAsync(deleteObjectRequest);
                DeleteLocalFile(fileName, clinicId, partType, typeId);
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, fileName);
                return false;
            }
        }

        public async Task<string> GetURLByFileID(PatientFileViewModel model, HttpRequest request, string partType, int clinicId)
        {
            try
            {
                string asWeb = null;
                string filePath = null;
                if (!string.IsNullOrEmpty(model.BackupPath))
                {
                    // The download only ensures the local copy exists and is fresh. Its stream is
                    // closed at once, and model.PatientId serves as the record id in the local
                    // path.
                    var download = await DownloadAWSFile(model.PatientId, model.BackupPath, partType, clinicId);
                    download?.Stream.Dispose();
                    asWeb = download?.FileDownloadName;
                }
                else
                    asWeb = null;
                if (asWeb == null)
                    return null;
                filePath = model.Path?.Replace("\\", "/");

                return $"{request.Scheme}://{request.Host}" +
                       "/" + filePath;
            }
            catch (Exception ex)
            {
                await LogError(ex, model.PatientFileId);
            }
            return null;
        }
    }
}
