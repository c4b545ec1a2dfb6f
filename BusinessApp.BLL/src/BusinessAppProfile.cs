/*
 * AutoMapper maps between BA_Site, metadata definitions and their DTOs by matching property names.
 */
using AutoMapper;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL
{
    /// <summary>
    /// The maps that the BusinessApp managers use.
    /// </summary>
    public class BusinessAppProfile : Profile
    {
        public BusinessAppProfile()
        {
            CreateMap<BA_Site, FavouriteSiteDto>();
            // The entity has no usage count, so NumberOfUsages stays 0.
            CreateMap<BA_MetadataDefinition, MetadataDefinitionDto>().ForMember(d => d.NumberOfUsages, o => o.Ignore());
            // Mapping a DTO onto an entity never writes the entity's key or its deletable and
            // modifiable flags.
            CreateMap<MetadataDefinitionDto, BA_MetadataDefinition>().ForMember(d => d.Id, o => o.Ignore()).ForMember(d => d.IsDeletable, o => o.Ignore()).ForMember(d => d.IsModifiable, o => o.Ignore());
        }
    }
}
