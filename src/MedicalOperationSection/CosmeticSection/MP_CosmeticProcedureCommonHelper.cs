using AutoMapper;
using Chronicle.Services;
using DraleTecCore.Enums;
using DraleTecCore.Models;
using DraleTecCore.Models.MedicalOperationSection;
using DraleTecCore.Models.MedicalOperationSection.CosmeticSection;
using DraleTecModel;
using DraleTecModel.MedicalOperationSection.CosmeticSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace BeldaRex.MedicalOperationSection.CosmeticSection;

public partial class MP_CosmeticProcedureCommonHelper : BaseCommonHelper, IMP_CosmeticProcedureCommonHelper
{

    // Constructor
    public MP_CosmeticProcedureCommonHelper(
        DraleTecContext context,
        IExternalApiLoggingService externalLogService,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor)
        : base(context, externalLogService, errorLogger, httpContextAccessor)
    {
    }
}
