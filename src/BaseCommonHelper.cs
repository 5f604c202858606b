using System.Linq.Expressions;
using Chronicle.Services;
using DraleTecCore.Enums;
using DraleTecCore.Models.ClinicSection.ClinicConfig;
using DraleTecCore.Models.ClinicUserSection;
using DraleTecModel;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.Interface;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace BeldaRex;
public class BaseCommonHelper : IBaseCommonHelper
{
    public readonly DraleTecContext db;

    public readonly IErrorLoggingService _errorLogger;

    public readonly IHttpContextAccessor _httpContextAccessor;

    public readonly IExternalApiLoggingService _externalLogService;

    public string _localFolder;

    public string errorLogType;
    public BaseCommonHelper(DraleTecContext context, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
    {
        db = context;
        _errorLogger = errorLogger;
        _httpContextAccessor = httpContextAccessor;
        _externalLogService = externalLogService;
    }

    public async Task LogError(Exception ex, object? model = null)
    {
        try
        {
            // Logging is skipped outside an HTTP request and when ex is null.
            if (ex != null && _httpContextAccessor.HttpContext != null)
            {
                await _errorLogger.LogErrorAsync(ex, _httpContextAccessor.HttpContext, model);
            }
        }
        catch
        {
            // If the logger itself fails, the original exception is rethrown, and this resets its
            // stack trace.
            throw ex;
        }
    }

    public async Task<T> Set4C<T>(T model, int clinicId, string userId) where T : class, IClinicInterface, IUserCreatedInterface
    {
        model.ClinicId = clinicId;
        model.CreatedDate = DateTime.UtcNow;
        model.CreatedId = userId;
        // The code is the highest existing code for this clinic plus one. Two inserts running at
        // the same time can read the same maximum and get duplicate codes.
        model.Code = await NextCode<T>(clinicId);

        return model;
    }

    /// <summary>
    /// Only the modified fields are stamped. ClinicId and the code are left unchanged.
    /// </summary>
    public static T Set2M<T>(T model, string userId) where T : class, IClinicInterface, IUserOperationInterface
    {
        model.ModifiedId = userId;
        model.ModifiedDate = DateTime.UtcNow;

        return model;
    }

    public async Task<int> NextCode<T>(int clinicId) where T : class, IClinicInterface
    {
        // Get the last entity matching the given clinicId
        var lastEntity = await db.Set<T>()
            .Where(s => s.ClinicId == clinicId)
            .OrderByDescending(s => s.Code)
            .FirstOrDefaultAsync();

        // Return next code, starting from 1
        return (lastEntity?.Code ?? 0) + 1;
    }


    public async Task<T> ClinicConfig<T>(int clinicId, ClinicConfigTypeEnum type) where T : class
    {
        // Throws when there is no row for this clinic and type, or when the JSON deserialises to
        // null. Malformed JSON also throws, from JsonConvert.
        var data = JsonConvert.DeserializeObject<T>((await db.ClinicConfigs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.TypeId == type) ?? throw new Exception("Error in Clinic Config")).Json);
        return data ?? throw new Exception("Error in Clinic Config");
    }

    public T ClinicConfigSync<T>(int clinicId, ClinicConfigTypeEnum type) where T : class
    {
        var data = JsonConvert.DeserializeObject<T>((db.ClinicConfigs.FirstOrDefault(s => s.ClinicId == clinicId && s.TypeId == type) ?? throw new Exception("Error in Clinic Config")).Json);
        return data ?? throw new Exception("Error in Clinic Config");
    }

    public async Task<T> ClinicUserConfig<T>(string clinicUserId, ClinicUserConfigTypeEnum type) where T : class
    {
        var data = JsonConvert.DeserializeObject<T>((await db.ClinicUserConfigs.FirstOrDefaultAsync(s => s.ClinicUserId == clinicUserId && s.TypeId == type) ?? throw new Exception("Error in ClinicUser Config")).Json);
        return data ?? throw new Exception("Error in ClinClinicUseric Config");
    }

    public T ClinicUserConfigSync<T>(string clinicUserId, ClinicUserConfigTypeEnum type) where T : class
    {
        var data = JsonConvert.DeserializeObject<T>((db.ClinicUserConfigs.FirstOrDefault(s => s.ClinicUserId == clinicUserId && s.TypeId == type) ?? throw new Exception("Error in ClinicUser Config")).Json);
        return data ?? throw new Exception("Error in ClinicUser Config");
    }

    public async Task AssertBookCustomPackageEnabledAsync(int clinicId, string clinicUserId)
    {
        // Both the clinic switch and the user switch must be on. The clinic is checked first, so
        // its message wins when both are off.
        var operationRecordConfig = await ClinicConfig<OperationRecordConfig>(
            clinicId,
            ClinicConfigTypeEnum.OperationRecord
        );

        if (!operationRecordConfig.EnableBookCustomPackage)
            throw new Exception("Book custom package is not enabled for this clinic.");

        var userConfig = await ClinicUserConfig<GeneralUserConfig>(
            clinicUserId,
            ClinicUserConfigTypeEnum.General
        );

        if (!userConfig.EnableBookCustomPackage)
            throw new Exception("Book custom package is not enabled for this user.");
    }

    public string? GetProviderSettingsAsync(int clinicId)
    {
        var config = ClinicConfigSync<GeneralConfig>(
            clinicId,
            ClinicConfigTypeEnum.General
        );

        // ClinicConfigSync throws rather than returning null, so this branch is reached only if
        // that behaviour changes.
        if (config is null)
            return null;

        // A present config with an empty HolderName counts as an error, not as a missing setting.
        if (string.IsNullOrWhiteSpace(config.HolderName))
            throw new Exception("Settings are incomplete.");

        return config.HolderName;
    }

    /// <summary>
    /// Clamps the configured day-start hour into [0, 23]. Any out-of-range value
    /// (negative or >23) falls back to 0.
    /// </summary>
    private static int NormalizeDayStartHour(int hour) =>
        hour < 0 || hour > 23 ? 0 : hour;

    public async Task<int> GetClinicDayStartHour(int clinicId)
    {
        try
        {
            // ClinicConfig throws when the row or its JSON is missing. The catch below turns any
            // such failure into 0.
            var config = await ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General);
            return NormalizeDayStartHour(config?.DayStartHour ?? 0);
        }
        catch
        {
            // Default to midnight (0) when config is missing/unreadable so business-day
            // reports degrade to calendar-day behaviour rather than fail.
            return 0;
        }
    }

    /// <summary>
    /// Synchronous counterpart to <see cref="GetClinicDayStartHour"/>. Reads the same
    /// <c>ClinicConfigTypeEnum.General</c> row via <see cref="ClinicConfigSync{T}"/>.
    /// Defaults to 0 when the config is missing or the JSON is malformed.
    /// </summary>
    public int GetClinicDayStartHourSync(int clinicId)
    {
        try
        {
            var config = ClinicConfigSync<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General);
            return NormalizeDayStartHour(config?.DayStartHour ?? 0);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the wall-clock time at the branch. <see cref="ClinicBranch.UtcOffset"/> is
    /// stored as a string (e.g. "+03:00" or "-02:30"); this parses it with
    /// <c>TimeSpan.TryParse</c> and shifts <see cref="DateTime.UtcNow"/> by that span.
    /// If the offset is missing or the string is unparseable, falls back to UTC.
    /// </summary>
    public async Task<DateTime> GetClinicLocalNow(int clinicBranchId)
    {
        var offsetString = await db.ClinicBranches
            .Where(cb => cb.ClinicBranchId == clinicBranchId && cb.IsDeleted == false)
            .Select(cb => cb.UtcOffset)
            .FirstOrDefaultAsync();

        // An offset that is missing or unparseable, or a branch that is missing or deleted, all
        // fall back to UTC without raising an error. TimeSpan.TryParse refuses a leading "+", so it
        // is dropped first.
        if (!string.IsNullOrWhiteSpace(offsetString)
            && TimeSpan.TryParse(offsetString.TrimStart('+'), out var offset))
        {
            return DateTime.UtcNow.Add(offset);
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Returns (from, to) boundaries for a user-supplied local-clock date range.
    ///
    /// Expected parameters:
    /// - <paramref name="from"/> and <paramref name="to"/> come from a date-only
    ///   filter, for example DateOnly because HTML date inputs usually submit yyyy-MM-dd.
    /// - <paramref name="dayStartHour"/> must be an integer from 0 to 23.
    ///   Recommended values: 0 calendar/midnight, 3, 6, 9, 12.
    ///
    /// Returned values:
    /// - first: local business range start = selected from date + dayStartHour.
    ///   Example with dayStartHour = 3: 2025-06-01 00:00 becomes 2025-06-01 03:00.
    /// - second: local business range end = selected to date + 1 day + dayStartHour, minus 1 tick.
    ///   Example with dayStartHour = 3: 2025-06-01 00:00 becomes 2025-06-02 02:59:59.9999999.
    /// </summary>
    public static (DateTime? From, DateTime? To) ToBusinessDayRange(
        DateTime? from,
        DateTime? to,
        int dayStartHour
    )
    {
        // Out-of-range hours become 0 here as well, so callers passing raw input fall back to
        // calendar-day ranges.
        dayStartHour = NormalizeDayStartHour(dayStartHour);

        // A null input stays null, so an open-ended filter keeps that side unbounded.
        var fromDate = from?.Date.AddHours(dayStartHour);

        // The end is the next day's start minus one tick, so an inclusive <= comparison never
        // takes in the following business day.
        var toDate = to?.Date
            .AddDays(1)
            .AddHours(dayStartHour)
            .AddTicks(-1);

        return (fromDate, toDate);
    }

    /// <summary>
    /// Returns the current business day as a [from, to] tuple, using the clinic's
    /// configured <c>DayStartHour</c> as the window roll-over. "Now" is read from
    /// <c>ClinicBranch.UtcOffset</c> (converted to the branch's wall clock). The two
    /// lookups run one after the other:
    /// - from = preceding day-start boundary, to = from + 1 day - 1 tick.
    /// - When DayStartHour = 0 → both collapse to today's midnight / end-of-day.
    /// </summary>
    public async Task<(DateTime from, DateTime to)> GetBusinessDayToday(int clinicId, int clinicBranchId)
    {
        var dayStartHour = await GetClinicDayStartHour(clinicId);
        // The result is branch wall-clock time, so from and to are local times, not UTC. Compare
        // them only against values stored in the same local clock.
        var today = await GetClinicLocalNow(clinicBranchId);

        var todayDate = today.Date;
        // Before the day-start hour the clock still belongs to the previous business day. Example
        // with dayStartHour = 3: local 2025-06-02 01:30 gives from 2025-06-01 03:00 and to
        // 2025-06-02 02:59:59.9999999.
        var businessDate = today.Hour >= dayStartHour ? todayDate : todayDate.AddDays(-1);
        var from = businessDate.AddHours(dayStartHour);
        var to = businessDate.AddDays(1).AddHours(dayStartHour).AddTicks(-1);

        return (from, to);
    }
    public static async Task<string> SaveStreamToTempFileAsync(Stream stream)
    {
        // The caller owns the returned temp file and must delete it, because nothing here removes
        // it.
        string tempFilePath = Path.GetTempFileName();
        using (var tempFileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
        {
            // Copying starts at the stream's current position, so a stream that has already been
            // read must be rewound first.
            await stream.CopyToAsync(tempFileStream);
        }
        return tempFilePath;
    }

    public void CopyTempFileToLocal(string tempFilePath, string fileName, int clinicId, string partType, int id)
    {
        // _localFolder must be set before these calls, because it is not assigned in the
        // constructor. Files go under root/clinicId/partType/id/fileName.
        if (!Directory.Exists(Path.Combine(_localFolder, clinicId.ToString(), partType, id.ToString())))
        {
            Directory.CreateDirectory(Path.Combine(_localFolder, clinicId.ToString(), partType, id.ToString()));
        }
        var localFilePath = Path.Combine(_localFolder, clinicId.ToString(), partType, id.ToString(), fileName);
        // An existing file with the same name is replaced. fileName and partType go straight into
        // Path.Combine.
        File.Copy(tempFilePath, localFilePath, overwrite: true);
    }
    public void CopyTempFileToLocal(string tempFilePath, string fileName, string partType, int id)
    {
        if (!Directory.Exists(Path.Combine(_localFolder, partType, id.ToString())))
        {
            Directory.CreateDirectory(Path.Combine(_localFolder, partType, id.ToString()));
        }
        var localFilePath = Path.Combine(_localFolder, partType, id.ToString(), fileName);
        File.Copy(tempFilePath, localFilePath, overwrite: true);
    }

    public void DeleteLocalFile(string fileName, int clincId, string partType, int id)
    {
        // Deleting a file that is not there does nothing and raises no error.
        string localFilePath = GetLocalFilePath(fileName, clincId, partType, id);
        if (File.Exists(localFilePath))
        {
            File.Delete(localFilePath);
        }
    }

    public void DeleteLocalFile(string fileName, string partType, int id)
    {
        string localFilePath = GetLocalFilePath(fileName, partType, id);
        if (File.Exists(localFilePath))
        {
            File.Delete(localFilePath);
        }
    }

    public string GetLocalFilePath(string fileName, int clinicId, string partType, int id)
    {
        return Path.Combine(_localFolder, clinicId.ToString(), partType, id.ToString(), fileName);
    }
    public string GetLocalFilePath(string fileName, string partType, int id)
    {
        return Path.Combine(_localFolder, partType, id.ToString(), fileName);
    }

    public static string GetRelativePath(string fullPath)
    {
        int wwwrootIndex = fullPath.IndexOf("wwwroot", StringComparison.OrdinalIgnoreCase);
        if (wwwrootIndex >= 0)
        {
            // Skips one separator right after "wwwroot", so the result has no leading slash.
            // Example: "C:\app\wwwroot\img\a.png" gives "img\a.png". The first match anywhere in
            // the path is used, and a path without "wwwroot" comes back unchanged.
            int relativeStartIndex = wwwrootIndex + "wwwroot".Length;
            // Ensure there is a character after "wwwroot" to determine if we need to remove the next character
            if (fullPath.Length > relativeStartIndex)
            {
                // Check if the next character is a slash or backslash
                if (fullPath[relativeStartIndex] == '\\' || fullPath[relativeStartIndex] == '/')
                {
                    relativeStartIndex++;
                }
            }
            return fullPath.Substring(relativeStartIndex);
        }
        else
        {
            return fullPath;
        }
    }

    /// <summary>
    /// Unknown or missing extensions are served as application/octet-stream.
    /// </summary>
    public static string GetMimeType(string fileName)
    {
        // Create an instance of FileExtensionContentTypeProvider
        var provider = new FileExtensionContentTypeProvider();
        // Try to get the content type (MIME type) for the provided file name
        if (!provider.TryGetContentType(fileName, out string contentType))
        {
            // If the content type is not found, set a default value
            contentType = "application/octet-stream";
        }
        // Return the content type (MIME type)
        return contentType;
    }

    /// <summary>
    /// Bulk-resolves user IDs to display names across the four user tables.
    /// Returns a dictionary: userId → (name, userTypeEnum).
    /// </summary>
    public async Task<Dictionary<string, (string Name, UserTypeEnum UserType)>> GetUserNamesAsync<T>(IQueryable<T> query) where T : BaseMultiUserTable
    {
        // Materialise once to avoid multiple round-trips
        var usedList = await query
            .Select(b => new
            {
                b.CreatedId,
                b.CreatedByType,
                b.ModifiedId,
                b.ModifiedByType,
            })
            .Distinct()
            .ToListAsync();

        // An entry is picked up if either side is this type, and then both its CreatedId and its
        // ModifiedId are taken. An id of another type can therefore be looked up in this table
        // too. It only gets a name if it exists there.
        var clinicUserIds = usedList
            .Where(u => u.CreatedByType == UserTypeEnum.ClinicUser
                     || u.ModifiedByType == UserTypeEnum.ClinicUser)
            .SelectMany(u => new[] { u.CreatedId, u.ModifiedId })
            .Where(id => id != null)
            .Distinct()
            .ToList();

        var doctorUserIds = usedList
            .Where(u => u.CreatedByType == UserTypeEnum.DoctorUser
                     || u.ModifiedByType == UserTypeEnum.DoctorUser)
            .SelectMany(u => new[] { u.CreatedId, u.ModifiedId })
            .Where(id => id != null)
            .Distinct()
            .ToList();

        var patientUserIds = usedList
            .Where(u => u.CreatedByType == UserTypeEnum.Patient
                     || u.ModifiedByType == UserTypeEnum.Patient)
            .SelectMany(u => new[] { u.CreatedId, u.ModifiedId })
            .Where(id => id != null)
            .Distinct()
            .ToList();

        var managerUserIds = usedList
            .Where(u => u.CreatedByType == UserTypeEnum.Managers
                     || u.ModifiedByType == UserTypeEnum.Managers)
            .SelectMany(u => new[] { u.CreatedId, u.ModifiedId })
            .Where(id => id != null)
            .Distinct()
            .ToList();

        // Each table writes its names in turn, so an id found in several tables keeps the type of
        // the last one written: manager beats patient, patient beats doctor, doctor beats clinic
        // user. Ids that are not found have no entry, and callers must handle that.
        var result = new Dictionary<string, (string, UserTypeEnum)>();

        // ── ClinicUser ────────────────────────────────────────────────────────
        var clinicUsers = db.ClinicUsers
    .Where(u => clinicUserIds.Contains(u.Id))
    .Select(u => new { u.Id, u.Name })
    .ToListAsync();

        foreach (var u in await clinicUsers)
            result[u.Id] = (u.Name, UserTypeEnum.ClinicUser);

        // ── DoctorUser ────────────────────────────────────────────────────────
        var doctorUsers = db.DoctorUsers
            .Include(s => s.Doctor)
            .Where(d => doctorUserIds.Contains(d.Id))
            .Select(d => new { d.Id, Name = d.Doctor.Name })
            .ToListAsync();

        foreach (var u in await doctorUsers)
            result[u.Id] = (u.Name, UserTypeEnum.DoctorUser);

        // ── PatientUser ───────────────────────────────────────────────────────
        var patientUsers = db.PatientUsers
            .Include(s => s.Patient)
            .Where(p => patientUserIds.Contains(p.Id))
            .Select(p => new { p.Id, FullName = p.Patient.FullName })
            .ToListAsync();

        foreach (var u in await patientUsers)
            result[u.Id] = (u.FullName, UserTypeEnum.Patient);

        // ── Manager ───────────────────────────────────────────────────────────
        var managers = db.Mangers
    .Where(m => managerUserIds.Contains(m.Id))
    .Select(m => new { m.Id, m.Name })
    .ToListAsync();

        foreach (var u in await managers)
            result[u.Id] = (u.Name, UserTypeEnum.Managers);

        return result;
    }


    /// <summary>
    /// Returns null for null or empty input, not an empty string.
    /// </summary>
    public static string? SearchName(string str)
    {
        if (string.IsNullOrEmpty(str))
            return null;

        // Strips spaces, Arabic diacritics and some punctuation, and folds alef variants to bare
        // alef and ta marbuta to ha, so differently typed spellings compare equal. Stored search
        // keys and query text must both go through this method or matches will be missed.
        return str
            .ToLower()
            .Replace(" ", "")
            .Replace("أ", "ا")
            .Replace("آ", "ا")
            .Replace("إ", "ا")
            .Replace("ة", "ه")
            .Replace("َ", "")
            .Replace("ً", "")
            .Replace("ُ", "")
            .Replace("ٌ", "")
            .Replace("‘", "")
            .Replace("×", "")
            .Replace("؛", "")
            .Replace("<", "")
            .Replace(">", "")
            .Replace("ِ", "")
            .Replace("ٍ", "")
            .Replace("]", "")
            .Replace("[", "")
            .Replace("،", "")
            .Replace("~", "")
            .Replace("ْ", "")
            .Replace("’", "")
            .Replace("ّ", "")
            .Replace("َّ", "")
            .Replace("ًّ", "")
            .Replace("ٰ", "");
    }
}
