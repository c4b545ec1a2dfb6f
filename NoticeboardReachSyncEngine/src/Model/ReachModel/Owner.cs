/*
 * Names an owner by display name and user principal name.
 */
namespace NoticeboardReachSyncEngine.Model.ReachModel
{
    public class Owner
    {
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
