/*
 * Numeric codes for operation types, sold-bundle states and payment methods; the Display names on
 * the last two are what EnumHelper.GetDisplayValue returns instead of member names.
 */
using System.ComponentModel.DataAnnotations;

namespace DraleTecCore.Enums.Table;

public enum MedicalOperationTypeEnum
{
    Medical = 1,
    Obstetrics = 2,
    Obesity = 3,
    Infertility = 4,
}

public enum PatientBundleStatusEnum
{
    [Display(Name = "Draft")] Draft = 1,
    [Display(Name = "In progress")] InProgress = 2,
    [Display(Name = "Finished")] Finished = 3,
    [Display(Name = "Expired")] Expired = 4,
}

public enum PaymentMethodEnum
{
    [Display(Name = "Cash")] Cash = 1,
    [Display(Name = "Visa")] Visa = 2,
}
