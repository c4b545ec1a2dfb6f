/*
 * The id, name and URL of a site, mapped from BA_Site by BusinessAppProfile.
 */
namespace BusinessApp.BLL.Objects
{
    public class FavouriteSiteDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }
    }
}
