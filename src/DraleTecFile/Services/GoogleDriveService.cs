/*
 * Stores clinic files twice, in a local folder under wwwroot and in a Google Cloud Storage bucket
 * named by the clinic's provider settings; without a bucket name, uploads and downloads return
 * null and deletes return false. An upload writes the local copy first, then the cloud object. It
 * returns the local relative path and a backup path that packs the object name and local file name
 * together. Downloads and deletes unpack that backup path. Downloads reuse a local copy written in
 * the last 30 minutes, and otherwise refetch it under a per-path lock shared by all instances.
 */
using Google.Cloud.Storage.V1;
using Chronicle.Services;
using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using DraleTecModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRex.DraleTecFile.Services
{
    public class GoogleDriveService : BaseCommonHelper, IGoogleDriveService
    {
        /// <summary>
        /// Built on first use of Storage, so the constructor creates no client, and Lazy's default
        /// mode creates it only once even under concurrent first access.
        /// </summary>
        private readonly Lazy<StorageClient> _storage;

        public GoogleDriveService(
            DraleTecContext context,
            IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IConfiguration configuration,
            IWebHostEnvironment env)
            : base(context, externalLogService, errorLogger, httpContextAccessor)
        {
            _localFolder = Path.Combine(env.ContentRootPath, "wwwroot");
            _storage = new Lazy<StorageClient>(GoogleDriveCredentialFactory.CreateStorageClient);
        }

        private StorageClient Storage { get { return _storage.Value; } }

        public async Task<FileData?> UploadToGoogleDrive(DTOUploadFile model, string partType, int clinicId)
        {
            string bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
            {
                // No bucket is configured for the clinic, so nothing is saved and the stream is
                // left unread.
                return null;
            }

            string tempPath = await SaveStreamToTempFileAsync(model.FileStream);
            string fileExtension = Path.GetExtension(model.OriginalFileName);
            // Example: clinic 7, part type "patient", DataId 42 and "scan.pdf" give
            // "7_patient_42_<guid>.pdf" and the object name
            // "Clinic_7/Patient_42/7_patient_42_<guid>.pdf"; the GUID keeps repeated uploads for
            // one record apart.
            string newFileName = $"{clinicId}_{partType}_{model.DataId}_{Guid.NewGuid()}{fileExtension}";
            string objectName = BuildObjectName(clinicId, partType, model.DataId, newFileName);

            try
            {
                CopyTempFileToLocal(tempPath, newFileName, clinicId, partType, model.DataId);
                File.Delete(tempPath);

                // Rewinds the stream, which saving the temp file may have left at its end, so the
                // upload sends the whole content; a non-seekable stream throws here and takes the
                // catch path.
                if (model.FileStream.Position != 0)
                {
                    model.FileStream.Position = 0;
                }

                await Storage.UploadObjectAsync(
                    bucketName,
                    objectName,
                    GetMimeType(model.OriginalFileName),
                    model.FileStream,
                    cancellationToken: default);

                // The backup path built here is what DownloadFromGoogleDrive and DeleteFile later
                // decode to find both copies.
                string localRelativePath = GetLocalFilePath(newFileName, clinicId, partType, model.DataId);
                return new FileData
                {
                    Path = GetRelativePath(localRelativePath),
                    BackupPath = EncodeBackupPath(objectName, newFileName)
                };
            }
            catch (Exception ex)
            {
                // Drops the temp file and the local copy so no file is left that has no cloud backup.
                File.Delete(tempPath);
                DeleteLocalFile(newFileName, clinicId, partType, model.DataId);
                await LogError(ex, model);
                throw new InvalidOperationException(
                    "Google Cloud Storage upload failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared by all instances and keyed by local file path, so concurrent requests for one
        /// file fetch it once while different files download in parallel.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

        public virtual async Task<FileDownloadResult?> DownloadFromGoogleDrive(
            int typeId,
            string backupPath,
            string partType,
            int clinicId)
        {
            string? bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
            {
                return null;
            }

            (string objectName, string localFileName) = DecodeBackupPath(backupPath);

            try
            {
                string localFilePath = GetLocalFilePath(localFileName, clinicId, partType, typeId);
                string dir = Path.GetDirectoryName(localFilePath)!;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string contentType;
                var maxAge = TimeSpan.FromMinutes(30);
                FileInfo localFileInfo = new(localFilePath);
                // Reads as: the file exists and was written at most 30 minutes ago. A copy written
                // 20 minutes ago is served as is; one written 31 minutes ago, or none, is fetched
                // again.
                if (!(!localFileInfo.Exists ||
                      (DateTime.UtcNow - localFileInfo.LastWriteTimeUtc) > maxAge))
                {
                    contentType = GetMimeType(localFileName);
                }
                else
                {
                    SemaphoreSlim semaphore = _fileLocks.GetOrAdd(localFilePath, _ => new SemaphoreSlim(1, 1));
                    await semaphore.WaitAsync();
                    try
                    {
                        // Re-checks after taking the lock, because the request that held it may
                        // have just refreshed the file, and waiters can reuse that copy.
                        localFileInfo.Refresh();
                        if (localFileInfo.Exists && (DateTime.UtcNow - localFileInfo.LastWriteTimeUtc) <= maxAge)
                        {
                            contentType = GetMimeType(localFileName);
                        }
                        else
                        {
                            // FileMode.Create truncates any stale copy before the object is
                            // streamed in; a failed download deletes it, so no empty or partial
                            // copy is served as fresh.
                            try
                            {
                                await using (FileStream outputStream = new(
                                    localFilePath, FileMode.Create,
                                    FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                {
                                    Google.Apis.Storage.v1.Data.Object gcsObject = await Storage.DownloadObjectAsync(
                                        bucketName, objectName, outputStream,
                                        cancellationToken: default);
                                    // The bucket's stored content type wins; the guess from the
                                    // file name is used only when it is blank.
                                    contentType = string.IsNullOrWhiteSpace(gcsObject.ContentType)
                                        ? GetMimeType(localFileName)
                                        : gcsObject.ContentType;
                                }
                            }
                            catch
                            {
                                File.Delete(localFilePath);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                        // Removing the entry after each fetch keeps the dictionary from growing
                        // with every path ever downloaded.
                        _fileLocks.TryRemove(localFilePath, out _);
                    }
                }

                // The caller owns this open stream and must dispose it; FileShare.ReadWrite lets
                // other readers open the same file meanwhile.
                FileStream stream = new(
                    localFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    bufferSize: 81920,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);

                return new FileDownloadResult
                {
                    Stream = stream,
                    ContentType = contentType,
                    FileDownloadName = localFileName
                };
            }
            catch (Exception ex)
            {
                // Every failure, including a bucket error rethrown above, is logged and reported
                // as null instead of thrown.
                await LogError(ex, backupPath);
                return null;
            }
        }

        public virtual async Task<bool> DeleteFile(
            int typeId,
            string backupPath,
            string partType,
            int clinicId)
        {
            string? bucketName = GetProviderSettingsAsync(clinicId);
            if (string.IsNullOrEmpty(bucketName))
            {
                return false;
            }

            (string objectName, string localFileName) = DecodeBackupPath(backupPath);

            try
            {
                // The cloud object is deleted first; if that throws, the local copy is kept and
                // false is returned.
                await Storage.DeleteObjectAsync(bucketName, objectName, cancellationToken: default);
                DeleteLocalFile(localFileName, clinicId, partType, typeId);
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, backupPath);
                return false;
            }
        }

        public async Task<string?> GetURLByFileID(
            PatientFileViewModel model,
            HttpRequest request,
            string partType,
            int clinicId)
        {
            try
            {
                FileDownloadResult? result = null;
                if (!string.IsNullOrEmpty(model.BackupPath))
                {
                    // The download runs only to make sure a fresh local copy exists, with
                    // model.PatientId as the record id in the local path.
                    result = await DownloadFromGoogleDrive(
                        model.PatientId, model.BackupPath, partType, clinicId);
                }

                if (result == null)
                {
                    return null;
                }
                // Only the side effect of the download is needed, so the stream is closed at once
                // to free the file handle.
                result.Stream.Dispose();

                string? normalizedPath = model.Path?.Replace("\\", "/");
                // Backslashes in the stored path become slashes, so "uploads\a.pdf" ends the URL
                // as "/uploads/a.pdf"; a null Path leaves it ending at "/".
                return $"{request.Scheme}://{request.Host}" + "/" + normalizedPath;
            }
            catch (Exception ex)
            {
                await LogError(ex, model.PatientFileId);
                return null;
            }
        }

        private static string BuildObjectName(
            int clinicId, string partType, int dataId, string fileName)
        {
            // Example with dataId 42: "patient" gives "Patient_42", "device-daily-log" gives
            // "DeviceDailyLog_42", and any other value such as "xray" gives "xray_42".
            string folderName = partType switch
            {
                "patient" => "Patient_" + dataId,
                "device-daily-log" => "DeviceDailyLog_" + dataId,
                _ => partType + "_" + dataId
            };
            return $"Clinic_{clinicId}/{folderName}/{fileName}";
        }

        /// <summary>
        /// Backup path format: "<object-name>|<local-file-name>".
        /// Bucket name is resolved from clinic settings at download/delete time.
        /// </summary>
        internal static string EncodeBackupPath(string objectName, string localFileName)
        {
            // Decoding splits on the last '|', so the object name may contain '|' but the local
            // file name must not.
            return objectName + "|" + localFileName;
        }

        internal static (string ObjectName, string LocalFileName) DecodeBackupPath(string backupPath)
        {
            int sep = backupPath.LastIndexOf('|');
            // No '|' (-1), a leading '|' (0) or a trailing '|' means a bare object name:
            // "Clinic_7/Patient_42/a.pdf" decodes to itself with local name "a.pdf".
            if (sep <= 0 || sep >= backupPath.Length - 1)
            {
                return (backupPath, Path.GetFileName(backupPath));
            }
            string objectName = backupPath.Substring(0, sep);
            // Path.GetFileName drops any folders in the stored name, so "sub/../a.pdf" yields
            // "a.pdf".
            string localFileName = Path.GetFileName(backupPath.Substring(sep + 1));
            // A name left empty, "." or ".." falls back to the object name's last segment, so
            // "Clinic_7/P_1/a.pdf|.." gives local name "a.pdf".
            if (string.IsNullOrEmpty(localFileName) || localFileName == "." || localFileName == "..")
            {
                localFileName = Path.GetFileName(objectName);
            }
            return (objectName, localFileName);
        }
    }
}
