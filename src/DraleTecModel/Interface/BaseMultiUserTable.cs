using DraleTecCore.Enums;

namespace DraleTecModel.Interface;

/// <summary>A row that belongs to one clinic and carries a code counted per clinic.</summary>
public interface IClinicInterface
{
    int ClinicId { get; set; }
    int Code { get; set; }
}

public interface IUserCreatedInterface
{
    DateTime CreatedDate { get; set; }
    string? CreatedId { get; set; }
}

public interface IUserOperationInterface
{
    DateTime? ModifiedDate { get; set; }
    string? ModifiedId { get; set; }
}

/// <summary>
/// Audit columns of a row that any kind of user (clinic user, doctor, patient, manager) can
/// create or change; the *ByType columns say which user table the ids belong to.
/// </summary>
public abstract class BaseMultiUserTable : IUserCreatedInterface, IUserOperationInterface
{
    public string? CreatedId { get; set; }
    public UserTypeEnum CreatedByType { get; set; }
    public DateTime CreatedDate { get; set; }
    public string? ModifiedId { get; set; }
    public UserTypeEnum? ModifiedByType { get; set; }
    public DateTime? ModifiedDate { get; set; }
}
