/*
 * Describes a site to clients. SiteDto holds its identity, url, current phase, metadata, favourite
 * flag, status text and the current user's roles. Each MetadataDto pairs a stored value with the
 * definition it fills.
 */
using System.Collections.Generic;
using BusinessApp.Model;
using Briretro.BLL.Objects;

namespace BusinessApp.BLL.Objects
{
    public class SiteDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        public PhaseDto CurrentPhase { get; set; }

        public IEnumerable<MetadataDto> Metadata { get; set; }

        public bool IsFavourite { get; set; }

        public string Status { get; set; }
        public System.Guid SharePointWebId { get; set; }
        public IEnumerable<SiteRoleCurrentUserDto> CurrentUserRoles { get; set; }
    }

    public class MetadataDto
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public MetadataDefinitionDto MetadataDefinition { get; set; }
    }
}
