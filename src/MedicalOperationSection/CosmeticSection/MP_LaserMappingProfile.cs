using AutoMapper;
using DraleTecCore.Models.MedicalOperationSection.CosmeticSection;
using DraleTecModel.MedicalOperationSection.CosmeticSection;

namespace BeldaRex.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// The mapping MP_LaserCommonHelper.Edit uses for a new session row. The caller registers it:
    /// new MapperConfiguration(cfg => cfg.AddProfile&lt;MP_LaserMappingProfile&gt;()).
    /// </summary>
    public class MP_LaserMappingProfile : Profile
    {
        public MP_LaserMappingProfile()
        {
            // A row Edit did not find under the operation is a new session: its id from the page
            // (0, or one of another operation) is not kept, so the database gives it a key.
            CreateMap<MP_LaserFollowupModel, MP_Laser>()
                .ForMember(d => d.MP_LaserId, o => o.Ignore());
        }
    }
}
