/*
 * An administrator as shown to callers: id, names, e-mail, optional group GUID and a Type string.
 */
namespace BusinessApp.BLL.Objects
{
    public class AdministratorDto
    {
        public int Id { get; set; }

        public string DisplayName { get; set; }

        public string LoginName { get; set; }

        public string Email { get; set; }

        public System.Guid? GroupId { get; set; }

        public string Type { get; set; }
    }
}
