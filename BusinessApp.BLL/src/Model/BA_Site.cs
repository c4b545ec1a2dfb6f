/*
 * A site with a name, URL and status, belonging to a site type that can be loaded lazily.
 */
namespace BusinessApp.Model
{
    public class BA_Site
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        public SiteStatus Status { get; set; }

        public virtual BA_SiteType SiteType { get; set; }
    }
}
