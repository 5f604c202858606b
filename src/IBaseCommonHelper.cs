/*
 * Declares the helper jobs shared across sections: error logging, Set4C on models that are both
 * IClinicInterface and IUserCreatedInterface, next codes, clinic and user settings, the clinic's
 * business day and local time, copying temporary files to local storage, and user names for
 * multi-user rows. Several jobs come as async and sync pairs, and the file jobs have overloads
 * with and without a clinic id.
 */
using DraleTecCore.Enums;
using DraleTecModel.Interface;

namespace BeldaRex;

/// <summary>The jobs every helper shares: settings, codes, the business day, local files and user names.</summary>
public interface IBaseCommonHelper
{
    Task LogError(Exception ex, object? model = null);
    Task<T> Set4C<T>(T model, int clinicId, string userId) where T : class, IClinicInterface, IUserCreatedInterface;
    Task<int> NextCode<T>(int clinicId) where T : class, IClinicInterface;
    Task<T> ClinicConfig<T>(int clinicId, ClinicConfigTypeEnum type) where T : class;
    T ClinicConfigSync<T>(int clinicId, ClinicConfigTypeEnum type) where T : class;
    Task<T> ClinicUserConfig<T>(string clinicUserId, ClinicUserConfigTypeEnum type) where T : class;
    T ClinicUserConfigSync<T>(string clinicUserId, ClinicUserConfigTypeEnum type) where T : class;
    Task AssertBookCustomPackageEnabledAsync(int clinicId, string clinicUserId);
    string? GetProviderSettingsAsync(int clinicId);
    Task<int> GetClinicDayStartHour(int clinicId);
    int GetClinicDayStartHourSync(int clinicId);
    Task<DateTime> GetClinicLocalNow(int clinicBranchId);
    Task<(DateTime from, DateTime to)> GetBusinessDayToday(int clinicId, int clinicBranchId);
    void CopyTempFileToLocal(string tempFilePath, string fileName, int clinicId, string partType, int id);
    void CopyTempFileToLocal(string tempFilePath, string fileName, string partType, int id);
    void DeleteLocalFile(string fileName, int clincId, string partType, int id);
    void DeleteLocalFile(string fileName, string partType, int id);
    string GetLocalFilePath(string fileName, int clinicId, string partType, int id);
    string GetLocalFilePath(string fileName, string partType, int id);
    /// <summary>
    /// The constraint limits it to BaseMultiUserTable types such as PatientBundle or
    /// PatientMoneyPackage; the result maps a string key to a name and a UserTypeEnum.
    /// </summary>
    Task<Dictionary<string, (string Name, UserTypeEnum UserType)>> GetUserNamesAsync<T>(IQueryable<T> query) where T : BaseMultiUserTable;
}
