/*
 * A stored row that pairs an integer Id with a Url string.
 */
namespace Briretro.DAL.EF.DAL
{
    public class Version_Sitecollections
    {
        public int Id { get; set; }

        public string Url { get; set; }
    }
}
