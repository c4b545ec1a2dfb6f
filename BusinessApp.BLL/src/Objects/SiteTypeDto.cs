/*
 * A site type, given as an integer id and a name.
 */
namespace BusinessApp.BLL.Objects
{
    public class SiteTypeDto
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
