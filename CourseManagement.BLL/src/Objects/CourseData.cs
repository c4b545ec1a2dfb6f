/*
 * Groups course data: the BA_Instance, template paths, site metadata, principals, teacher and
 * organiser lists, and the site's name, URL, web GUID, location and address. It holds no logic;
 * SharePointWebId is a non-nullable Guid, so an unset value is Guid.Empty.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace CourseManagement.BLL.Objects
{
    public class CourseData
    {
        public BA_Instance Instance { get; set; }

        public string CustomEmailTemplatePath { get; set; }

        public string CustomCalendarTemplatePath { get; set; }

        public IEnumerable<MetadataDto> SiteMetadata { get; set; }

        public PrincipalDto Principal { get; set; }

        public PrincipalDto CurrentPrincipal { get; set; }

        public IEnumerable<PrincipalDto> Teachers { get; set; }

        public IEnumerable<PrincipalDto> Organizors { get; set; }

        public string DetailPageUrl { get; set; }

        public string SiteName { get; set; }

        public string SiteUrl { get; set; }

        public Guid SharePointWebId { get; set; }

        public string Location { get; set; }

        public string Address { get; set; }
    }
}
