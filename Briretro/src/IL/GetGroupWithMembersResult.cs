/*
 * A Group extended with its object type and an array of member users.
 */
namespace Briretro.IL
{
    public class GetGroupWithMembersResult : Group
    {
        public string objectType { get; set; }

        public UserDetails[] members { get; set; }
    }
}
