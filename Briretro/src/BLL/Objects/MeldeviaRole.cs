/*
 * Roles checked by MeldeviaRoleMembersOnlyAttribute; the enum name forms the app setting key.
 */
namespace Briretro.BLL.Objects
{
    public enum MeldeviaRole
    {
        Administrator = 0
    }
}
