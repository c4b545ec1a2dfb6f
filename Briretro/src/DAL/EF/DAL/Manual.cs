/*
 * A database row that links an e-mail address to a page id.
 */
namespace Briretro.DAL.EF.DAL
{
    public class Manual
    {
        public int Id { get; set; }

        public string Email { get; set; }

        public string PageId { get; set; }
    }
}
