/*
 * A site role of the current user, given by internal and display name.
 */
namespace BusinessApp.BLL.Objects
{
    public class SiteRoleCurrentUserDto
    {
        public string InternalName { get; set; }

        public string Name { get; set; }
    }
}
