/*
 * A site user. SearchManager fills only the account name, name and e-mail.
 */
namespace Briretro.BLL.Objects
{
    public class MeldeviaUser
    {
        public string AccountName { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Department { get; set; }

        public string PictureURL { get; set; }

        public string PublicUrl { get; set; }
    }
}
