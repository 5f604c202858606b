/*
 * Tests for the local file helper and for three file stores, with each test instance writing under
 * a temporary web root from WebEnv. FileHelperTests cover uploads, upload and report paths and
 * downloads on the local disk alone. StoreTests holds the facts every store must pass and runs
 * them through delegates that AwsStoreTests, AzureStoreTests and GoogleStoreTests bind in their
 * constructors. Those constructors also bind Stored and RemoveStored, which reach the store
 * directly. Each instance gets its own clinic, holder name and file content, and Dispose removes
 * its temporary folders.
 */
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using BeldaRex.DraleTecFile.Models;
using BeldaRex.DraleTecFile.Services;
using DraleTecCore.Enums;
using DraleTecCore.Models.PatientSection;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace BeldaRex.Tests;

/// <summary>The caller's web host: a content root of the test's own.</summary>
public sealed class WebEnv : IWebHostEnvironment
{
    /// <summary>
    /// Each instance makes a new temporary folder, so test instances never share files.
    /// </summary>
    public string ContentRootPath { get; set; } = Directory.CreateTempSubdirectory("beldarex-files-").FullName;
    /// <summary>
    /// Not part of IWebHostEnvironment; the tests use it to find the files written under wwwroot.
    /// </summary>
    public string WebRoot => Path.Combine(ContentRootPath, "wwwroot");
    /// <summary>
    /// These remaining members are left unset; only ContentRootPath is filled in.
    /// </summary>
    public string WebRootPath { get; set; }
    public IFileProvider WebRootFileProvider { get; set; }
    public string ApplicationName { get; set; }
    public IFileProvider ContentRootFileProvider { get; set; }
    public string EnvironmentName { get; set; }
}

/// <summary>
/// Works on the local disk alone, with its own WebEnv per test instance.
/// </summary>
public class FileHelperTests : IDisposable
{
    private readonly WebEnv env = new();
    /// <summary>
    /// Builds a new FileHelper on each use, all of them sharing the same env.
    /// </summary>
    private FileHelper Helper => new(env);

    /// <summary>
    /// Removes the whole temporary content root, the web root included.
    /// </summary>
    public void Dispose() => Directory.Delete(env.ContentRootPath, true);

    [Fact]
    public async Task UploadFile()
    {
        var bytes = Encoding.UTF8.GetBytes("scan bytes");
        var files = new FormFileCollection { new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "scan.v2.pdf") };
        var saved = await Helper.UploadFile("docs", files);
        Assert.Equal(Path.Combine(env.WebRoot, "docs"), Path.GetDirectoryName(saved));
        // The saved name keeps everything before the last dot, adds a 36-character GUID and keeps
        // the extension, so "scan.v2.pdf" becomes "scan.v2.<guid>.pdf".
        Assert.Matches(@"^scan\.v2\.[0-9a-f-]{36}\.pdf$", Path.GetFileName(saved));
        Assert.Equal(bytes, File.ReadAllBytes(saved));
        // A name sent with its client folder is saved by its own name, in the upload folder.
        var withFolder = new FormFileCollection { new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "scans/scan.pdf") };
        Assert.Matches(@"^scan\.[0-9a-f-]{36}\.pdf$", Path.GetRelativePath(Path.Combine(env.WebRoot, "docs"), await Helper.UploadFile("docs", withFolder)));
        var empty = new FormFileCollection { new FormFile(new MemoryStream(), 0, 0, "file", "empty.pdf") };
        // A zero-length upload saves nothing and returns null.
        Assert.Null(await Helper.UploadFile("docs", empty));
    }

    [Fact]
    public void UploadPath()
    {
        Assert.Equal(Path.Combine(env.WebRoot, "docs"), Helper.UploadPath("docs"));
        // With a clinic id, the clinic folder goes before the named folder.
        Assert.Equal(Path.Combine(env.WebRoot, "4", "docs"), Helper.UploadPath("docs", 4));
        // Both calls create their folders as well as returning their paths.
        Assert.True(Directory.Exists(Path.Combine(env.WebRoot, "docs")) && Directory.Exists(Path.Combine(env.WebRoot, "4", "docs")));
    }

    [Fact]
    public void GetReportPath()
    {
        // The arguments are clinic 4, user "user-1", folder "report" and extension "xlsx".
        var path = Helper.GetReportPath(4, "user-1", "report", "xlsx");
        Assert.Equal(Path.Combine(env.WebRoot, "4", "report"), Path.GetDirectoryName(path));
        // Only the shape of the name is checked: a word and a comma, digit and word groups joined
        // by dashes with a T, then the user id, a number and the extension.
        Assert.Matches(@"^\w+,\d\d-\w+-\d{4}T\d\d-\d\d-\d\d\.user-1\.\d+\.xlsx$", Path.GetFileName(path));
    }

    [Fact]
    public async Task DownloadFileURL()
    {
        Directory.CreateDirectory(Path.Combine(env.WebRoot, "docs"));
        File.WriteAllText(Path.Combine(env.WebRoot, "docs", "a.pdf"), "pdf");
        // The path is resolved under the web root, and the content type comes from the extension.
        var result = Assert.IsType<FileStreamResult>(await Helper.DownloadFileURL("docs/a.pdf"));
        Assert.Equal(("application/pdf", "a.pdf", "pdf"), (result.ContentType, result.FileDownloadName, new StreamReader(result.FileStream).ReadToEnd()));
        // A path leading above the web root is refused with the same kind of message as a missing
        // file.
        Assert.Equal("File not found : ../secret.txt", (await Assert.ThrowsAsync<Exception>(() => Helper.DownloadFileURL("../secret.txt"))).Message);
        await Assert.ThrowsAsync<Exception>(() => Helper.DownloadFileURL("docs/missing.pdf"));
    }
}

/// <summary>The jobs every store shares, each subclass joining its service and reading its stand-in.</summary>
public abstract class StoreTests : IDisposable
{
    protected readonly Services services = new();
    protected readonly WebEnv env = new();
    protected readonly DraleTecModel.DraleTecContext db;
    /// <summary>
    /// Unique per instance; it names the holder in the clinic's config and the bucket or container
    /// each store test uses.
    /// </summary>
    protected readonly string holder = $"beldarex-{Guid.NewGuid():N}";
    protected readonly int clinicId;
    /// <summary>
    /// Random content per instance, so a match proves the bytes came from this test's own upload.
    /// </summary>
    private readonly byte[] content = Encoding.UTF8.GetBytes("scan " + Guid.NewGuid());
    /// <summary>
    /// Bound in each subclass constructor, which runs after this base constructor has already set
    /// db and clinicId.
    /// </summary>
    protected Func<DTOUploadFile, string, int, Task<FileData>> UploadJob;
    protected Func<int, string, string, int, Task<FileDownloadResult>> DownloadJob;
    protected Func<int, string, string, int, Task<bool>> DeleteJob;
    protected Func<PatientFileViewModel, HttpRequest, string, int, Task<string>> UrlJob;
    protected Func<string, Task<byte[]>> Stored; // null when the store does not hold it
    /// <summary>
    /// Deletes straight from the store and leaves the service's local copy in place.
    /// </summary>
    protected Func<string, Task> RemoveStored;

    protected StoreTests(DatabaseFixture fixture)
    {
        // Each test instance opens its own context and disposes it in Dispose.
        db = fixture.CreateContext();
        clinicId = Clinic(holder);
    }

    protected int Clinic(string holderName)
    {
        var id = DatabaseFixture.NewClinicId();
        // The holder name goes into the General config JSON. ClinicWithoutHolderNameRefused writes
        // an empty name there to get a refusal.
        db.ClinicConfigs.Add(new() { ClinicId = id, TypeId = ClinicConfigTypeEnum.General, Json = $"{{\"HolderName\":\"{holderName}\"}}" });
        db.SaveChanges();
        return id;
    }

    /// <summary>
    /// Every upload in the shared facts uses data id 7 and the "patient" folder, so files land
    /// under clinicId/patient/7.
    /// </summary>
    private Task<FileData> UploadScan(int clinic) =>
        UploadJob(new DTOUploadFile { DataId = 7, FileStream = new MemoryStream(content), OriginalFileName = "scan.pdf" }, "patient", clinic);

    /// <summary>
    /// FileData.Path is relative to the web root.
    /// </summary>
    private string Local(FileData data) => Path.Combine(env.WebRoot, data.Path);

    private static byte[] Read(FileDownloadResult result)
    {
        // Disposing the result's stream here releases any file handle before the test touches the
        // local copy again.
        using var stream = result.Stream;
        var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public virtual void Dispose()
    {
        // The context is closed before the temporary folder is removed.
        db.Dispose();
        Directory.Delete(env.ContentRootPath, true);
    }

    [Fact]
    public async Task Upload()
    {
        var data = await UploadScan(clinicId);
        // The local path is the clinic id, the folder name and the data id, then a generated file
        // name with the original extension.
        Assert.Matches($"^{clinicId}/patient/7/[^/]+\\.pdf$", data.Path);
        Assert.Equal(content, File.ReadAllBytes(Local(data)));
        // The same bytes sit in the store under BackupPath.
        Assert.Equal(content, await Stored(data.BackupPath));
    }

    [Fact]
    public async Task Download()
    {
        var data = await UploadScan(clinicId);
        // Removing the local folder makes the download go to the store, and the fetched copy is
        // written back locally.
        Directory.Delete(Path.GetDirectoryName(Local(data)), true);
        var fetched = await DownloadJob(7, data.BackupPath, "patient", clinicId);
        Assert.Equal("application/pdf", fetched.ContentType);
        Assert.Equal(content, Read(fetched));
        Assert.Equal(content, File.ReadAllBytes(Local(data)));
        // A copy older than 30 minutes is fetched again; a fresh one is served without the store.
        File.WriteAllText(Local(data), "stale");
        File.SetLastWriteTimeUtc(Local(data), DateTime.UtcNow.AddMinutes(-31));
        // The aged copy is replaced with the stored bytes.
        Assert.Equal(content, Read(await DownloadJob(7, data.BackupPath, "patient", clinicId)));
        await RemoveStored(data.BackupPath);
        Assert.Equal(content, Read(await DownloadJob(7, data.BackupPath, "patient", clinicId)));
        // A failed fetch leaves no copy that a later call would serve as fresh.
        File.SetLastWriteTimeUtc(Local(data), DateTime.UtcNow.AddMinutes(-31));
        Assert.Null(await DownloadJob(7, data.BackupPath, "patient", clinicId));
        Assert.Null(await DownloadJob(7, data.BackupPath, "patient", clinicId));
    }

    [Fact]
    public async Task Delete()
    {
        var data = await UploadScan(clinicId);
        // Deleting returns true and removes both the local file and the stored copy.
        Assert.True(await DeleteJob(7, data.BackupPath, "patient", clinicId));
        Assert.False(File.Exists(Local(data)));
        Assert.Null(await Stored(data.BackupPath));
    }

    [Fact]
    public async Task GetURLByFileID()
    {
        var data = await UploadScan(clinicId);
        var request = new DefaultHttpContext { Request = { Scheme = "https", Host = new HostString("clinic.example") } }.Request;
        var file = new PatientFileViewModel { PatientId = 7, PatientFileId = 1, Path = data.Path, BackupPath = data.BackupPath };
        // The address is the request's scheme and host followed by the file's relative path.
        Assert.Equal($"https://clinic.example/{data.Path}", await UrlJob(file, request, "patient", clinicId));
        // The lookup holds the file no longer: a cache refresh may open it alone.
        new FileStream(Local(data), FileMode.Open, FileAccess.Write, FileShare.None).Dispose();
        // No backup path, or one the store does not hold: no address.
        file.BackupPath = null;
        Assert.Null(await UrlJob(file, request, "patient", clinicId));
        file.BackupPath = "missing.pdf";
        Assert.Null(await UrlJob(file, request, "patient", clinicId));
    }

    [Fact]
    public async Task ClinicWithoutHolderNameRefused()
    {
        var error = await Assert.ThrowsAsync<Exception>(() => UploadScan(Clinic("")));
        // A clinic configured without a holder name makes the upload throw with this message.
        Assert.Equal("Settings are incomplete.", error.Message);
    }
}

public class AwsStoreTests : StoreTests, IClassFixture<DatabaseFixture>
{
    public AwsStoreTests(DatabaseFixture fixture) : base(fixture)
    {
        // Uses fixed access keys and the service URL from BELDAREX_S3_URL. ForcePathStyle puts the
        // bucket name in the request path instead of the host name.
        var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = Environment.GetEnvironmentVariable("BELDAREX_S3_URL"), ForcePathStyle = true });
        // A constructor cannot await, so the bucket creation is waited on synchronously; the
        // bucket takes this instance's holder name.
        s3.PutBucketAsync(holder).GetAwaiter().GetResult();
        var service = new AwsService(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor, s3, env);
        UploadJob = service.AWSUploadFile;
        DownloadJob = service.DownloadAWSFile;
        DeleteJob = service.DeleteAWSFile;
        UrlJob = service.GetURLByFileID;
        RemoveStored = key => s3.DeleteObjectAsync(holder, key);
        // A missing key surfaces as an AmazonS3Exception with NotFound and is mapped to null, as
        // Stored requires.
        Stored = async key =>
        {
            try
            {
                using var response = await s3.GetObjectAsync(holder, key);
                var memory = new MemoryStream();
                await response.ResponseStream.CopyToAsync(memory);
                return memory.ToArray();
            }
            catch (AmazonS3Exception e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        };
    }
}

public class AzureStoreTests : StoreTests, IClassFixture<DatabaseFixture>
{
    private readonly AzureService service;

    public AzureStoreTests(DatabaseFixture fixture) : base(fixture)
    {
        var connection = Environment.GetEnvironmentVariable("BELDAREX_AZURE_CONNECTION");
        // The service reads its connection string from configuration, so the one from
        // BELDAREX_AZURE_CONNECTION is supplied under ConnectionStrings:AzureConnectionString.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:AzureConnectionString"] = connection }).Build();
        service = new AzureService(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor, configuration, env);
        // Reaches a blob in the holder container directly, without going through the service.
        BlobClient Blob(string name) => new BlobServiceClient(connection).GetBlobContainerClient(holder).GetBlobClient(name);
        UploadJob = service.UploadToAzure;
        DownloadJob = service.DownloadFromAzure;
        DeleteJob = service.DeleteFile;
        UrlJob = service.GetURLByFileID;
        RemoveStored = name => Blob(name).DeleteAsync();
        // Checks for existence first, so a missing blob gives null instead of an exception.
        Stored = async name => await Blob(name).ExistsAsync() ? (await Blob(name).DownloadContentAsync()).Value.Content.ToArray() : null;
    }

    [Fact]
    public async Task UploadKeepsNewContainerPrivate()
    {
        await UploadJob(new DTOUploadFile { DataId = 7, FileStream = new MemoryStream([1]), OriginalFileName = "scan.pdf" }, "patient", clinicId);
        var container = new BlobServiceClient(Environment.GetEnvironmentVariable("BELDAREX_AZURE_CONNECTION")).GetBlobContainerClient(holder);
        // After an upload, the container named after the holder allows no public access.
        Assert.Equal(PublicAccessType.None, (await container.GetAccessPolicyAsync()).Value.BlobPublicAccess);
    }

    [Fact]
    public void LocalFileJobsWithoutClinic()
    {
        var temp = Path.GetTempFileName();
        File.WriteAllText(temp, "note");
        service.CopyTempFileToLocal(temp, "a.txt", "notes", 3);
        // Deleting the temporary file before the read shows that the local file is a copy.
        File.Delete(temp);
        var local = service.GetLocalFilePath("a.txt", "notes", 3);
        // The local path is the web root, the folder and the id, then the file name.
        Assert.Equal(Path.Combine(env.WebRoot, "notes", "3", "a.txt"), local);
        Assert.Equal("note", File.ReadAllText(local));
        service.DeleteLocalFile("a.txt", "notes", 3);
        Assert.False(File.Exists(local));
        // The test expects a path outside the test web root to come back unchanged.
        Assert.Equal("/srv/files/a.txt", BaseCommonHelper.GetRelativePath("/srv/files/a.txt"));
        // An unknown extension falls back to application/octet-stream.
        Assert.Equal("application/octet-stream", BaseCommonHelper.GetMimeType("a.unknownext"));
    }
}

/// <summary>
/// Runs the shared facts through the Google storage client, and adds checks of the backup path
/// format and of the credential factory.
/// </summary>
public class GoogleStoreTests : StoreTests, IClassFixture<DatabaseFixture>
{
    /// <summary>
    /// The credentials file sits where the factory looks by default, under the test's base
    /// directory.
    /// </summary>
    private static readonly string CredentialsFile = Path.Combine(AppContext.BaseDirectory, GoogleDriveCredentialFactory.DefaultRelativePath);
    private const string Account = "files@beldarex-test.iam.gserviceaccount.com";

    public GoogleStoreTests(DatabaseFixture fixture) : base(fixture)
    {
        // Set before the service is built. The variable is process-wide, so it stays set for the
        // rest of the run.
        Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", Environment.GetEnvironmentVariable("BELDAREX_LOOPBACK_URL"));
        // Credentials with a project id must exist before the service is constructed.
        WriteCredentials(true);
        var service = new GoogleDriveService(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor, new ConfigurationBuilder().Build(), env);
        UploadJob = service.UploadToGoogleDrive;
        DownloadJob = service.DownloadFromGoogleDrive;
        DeleteJob = service.DeleteFile;
        UrlJob = service.GetURLByFileID;
        // A backup path is "object|local name"; only the object part names the stored object.
        RemoveStored = backup => GoogleDriveCredentialFactory.CreateStorageClient().DeleteObjectAsync(holder, backup.Split('|')[0]);
        Stored = async backup =>
        {
            var memory = new MemoryStream();
            try { await GoogleDriveCredentialFactory.CreateStorageClient().DownloadObjectAsync(holder, backup.Split('|')[0], memory); }
            catch (Google.GoogleApiException e) when (e.HttpStatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
            return memory.ToArray();
        };
    }

    /// <summary>A service account made for the run, with a throwaway key.</summary>
    private static void WriteCredentials(bool withProject)
    {
        using var rsa = RSA.Create(2048);
        var json = new Dictionary<string, string> { ["type"] = "service_account", ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = Account };
        // Leaving project_id out lets CredentialFactory check the missing-project error.
        if (withProject) json["project_id"] = "beldarex-test";
        // The folder is created first because the default path may include folders that do not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialsFile));
        File.WriteAllText(CredentialsFile, System.Text.Json.JsonSerializer.Serialize(json));
    }

    public override void Dispose()
    {
        // The credentials file lies outside the temporary content root, so it is deleted here on
        // its own.
        File.Delete(CredentialsFile);
        base.Dispose();
    }

    [Fact]
    public async Task BackupPathNamesObjectAndLocalFile()
    {
        var data = await UploadJob(new DTOUploadFile { DataId = 9, FileStream = new MemoryStream([1, 2, 3]), OriginalFileName = "x-ray.png" }, "patient", clinicId);
        var (objectName, localName) = (data.BackupPath.Split('|')[0], data.BackupPath.Split('|')[1]);
        // The object name is "Clinic_" with the clinic id, then "Patient_" with the data id, then
        // the local file name.
        Assert.Equal($"Clinic_{clinicId}/Patient_9/{localName}", objectName);
        // The local copy uses the same file name as the stored object.
        Assert.Equal(localName, Path.GetFileName(data.Path));
        // A backup path without its local name takes the object name's last segment.
        File.Delete(Path.Combine(env.WebRoot, data.Path));
        var fetched = await DownloadJob(9, objectName, "patient", clinicId);
        fetched.Stream.Dispose();
        // The download name is the last segment of the object name, and the content type follows
        // the png extension.
        Assert.Equal((localName, "image/png"), (fetched.FileDownloadName, fetched.ContentType));
        // The fetch also writes the local copy back.
        Assert.True(File.Exists(Path.Combine(env.WebRoot, data.Path)));
    }

    [Fact]
    public void CredentialFactory()
    {
        Assert.Equal(CredentialsFile, GoogleDriveCredentialFactory.ResolveCredentialsPath());
        // The credential built from the file is a service account whose id is the file's
        // client_email.
        var account = Assert.IsType<ServiceAccountCredential>(GoogleDriveCredentialFactory.CreateCredential().UnderlyingCredential);
        Assert.Equal(Account, account.Id);
        Assert.Equal("beldarex-test", GoogleDriveCredentialFactory.GetProjectId());
        WriteCredentials(false);
        // Rewriting the file without project_id makes GetProjectId throw.
        Assert.Equal("project_id is missing from Google credentials JSON.", Assert.Throws<InvalidOperationException>(GoogleDriveCredentialFactory.GetProjectId).Message);
        File.Delete(CredentialsFile);
        // With the file gone, the path resolves to null, building a credential throws, and
        // GetProjectId reports that the JSON was not found.
        Assert.Null(GoogleDriveCredentialFactory.ResolveCredentialsPath());
        Assert.Throws<InvalidOperationException>(GoogleDriveCredentialFactory.CreateCredential);
        Assert.Equal("Google credentials JSON not found.", Assert.Throws<InvalidOperationException>(GoogleDriveCredentialFactory.GetProjectId).Message);
    }
}
