namespace DraleTecCore.Enums;

/// <summary>Which user table an audit id belongs to.</summary>
public enum UserTypeEnum
{
    ClinicUser = 1,
    DoctorUser = 2,
    Patient = 3,
    Managers = 4,
    UserTypeType = 5,
}

public enum ClinicConfigTypeEnum
{
    General = 1,
    OperationRecord = 2,
    ThirdPartyConfig = 3,
    Booking = 4,
}

public enum ClinicUserConfigTypeEnum
{
    General = 1,
}

public static class BookingEnum
{
    /// <summary>A booking's status, and the doctor's side of it; the rows of BookingStatus.</summary>
    public enum BookingStatusEnum
    {
        Initial = 1,
        Done = 2,
        WaitingPayment = 3,
        WaitingPatient = 4,
        Serviced = 5,
        Finished = 6,
        InSession = 7,
    }
}
