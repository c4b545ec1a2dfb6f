/*
 * A directory user's principal name, display name, e-mail and department.
 */
namespace Briretro.BLL.Objects
{
    public class ADUser
    {
        public string PrincipalName { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public string Department { get; set; }
    }
}
