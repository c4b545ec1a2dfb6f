/*
 * Asynchronous contract for adding one EventNotification and for fetching UserTags without
 * arguments.
 */
namespace NotificationHub.BLL.Managers
{
    using System.Threading.Tasks;
    using Briretro.BLL.Objects.NotificationHub;

    public interface INotificationHubManager
    {
        Task AddEventAsync(EventNotification eventNotification);

        Task<UserTags> GetUserTagsAsync();
    }
}
