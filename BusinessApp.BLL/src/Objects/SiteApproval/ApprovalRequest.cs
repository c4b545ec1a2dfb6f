/*
 * Carries an approval of one site, with a process id, comment and requester-notification flag.
 */
using System;

namespace BusinessApp.BLL.Objects.SiteApproval
{
    public class ApprovalRequest
    {
        public Guid ProcessId { get; set; }

        public int SiteId { get; set; }

        public string Comment { get; set; }
        
        public bool NotifyRequester { get; set; }
    }
}
