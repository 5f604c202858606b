using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helper;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel;
using HealthyPlusModel.LockupSection.BodyRegionSection;
using HealthyPlusModel.LockupSection.CosmeticTypeSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace BeldaRex.MedicalOperationSection.CosmeticSection;

public partial class MP_CosmeticProcedureCommonHelper : BaseCommonHelper, IMP_CosmeticProcedureCommonHelper
{

    // Constructor
    public MP_CosmeticProcedureCommonHelper(
        HealthyPlusContext context,
        IExternalApiLoggingService externalLogService,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor)
        : base(context, externalLogService, errorLogger, httpContextAccessor)
    {
    }
}
