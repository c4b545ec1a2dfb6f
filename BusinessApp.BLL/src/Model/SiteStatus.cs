/*
 * The explicit values fix the integers that EF stores for BA_Site.Status.
 */
namespace BusinessApp.Model
{
    public enum SiteStatus
    {
        Approved = 0,
        Pending = 1,
        Rejected = 2
    }
}
