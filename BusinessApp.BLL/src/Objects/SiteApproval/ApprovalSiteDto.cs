/*
 * Shapes a site awaiting approval: its id, name, metadata, type and status as text, plus a history
 * of status changes, each with its comment and creation time.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects.SiteApproval
{
    public class ApprovalSiteDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public IEnumerable<MetadataDto> Metadata { get; set; }

        public SiteTypeDto SiteType { get; set; }

        public string Status { get; set; }
        public virtual ICollection<SiteHistoryDto> History { get; set; }
    }
    
    public class SiteHistoryDto
    {
        public int Id { get; set; }
        public string StatusSetTo { get; set; }
        public string Comment { get; set; }
        public DateTime Created { get; set; }
    }
}
