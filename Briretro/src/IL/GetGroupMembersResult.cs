/*
 * Has the same shape as GetAllUsersResult: a page of users plus a next link.
 */
namespace Briretro.IL
{
    public class GetGroupMembersResult : GetAllUsersResult
    {
    }
}
