/*
 * Holds the module name passed to the logger when an event post fails.
 */
namespace NotificationHub.BLL.Utilities
{
    public class Constants
    {
        public const string ModuleName = "Notification Hub";
    }
}
