/*
 * A principal within a site role: id, display name, login name and e-mail.
 */
namespace BusinessApp.BLL.Objects
{
    public class SiteRolePrincipalDto
    {
        public int Id { get; set; }

        public string DisplayName { get; set; }

        public string LoginName { get; set; }

        public string Email { get; set; }
    }
}
