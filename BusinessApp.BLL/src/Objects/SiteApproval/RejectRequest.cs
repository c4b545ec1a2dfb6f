/*
 * Carries the rejection of one site, with a comment and a notification flag.
 */
namespace BusinessApp.BLL.Objects.SiteApproval
{
    public class RejectRequest
    {
        public int SiteId { get; set; }

        public string Comment { get; set; }
        
        public bool NotifyRequester { get; set; }
    }
}
