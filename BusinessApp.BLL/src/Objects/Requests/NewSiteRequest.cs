/*
 * Carries a new-site request: process id, site name, chosen site type, metadata values and role
 * assignments.
 */
using System;
using System.Collections.Generic;
using BusinessApp.Model;

namespace BusinessApp.BLL.Objects.Requests
{
    public class NewSiteRequest
    {
        public Guid ProcessId { get; set; }

        public string SiteName { get; set; }

        public int SiteTypeId { get; set; }

        public IEnumerable<MetadataDto> MetadataValues { get; set; }

        public IEnumerable<SiteRoleDto> SiteRoles { get; set; }
    }
}
