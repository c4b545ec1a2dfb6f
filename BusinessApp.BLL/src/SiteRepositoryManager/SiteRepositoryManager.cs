namespace SiteRepositoryManager.BLL.Manager
{
    /// <summary>
    /// The site repository that InstanceManager is handed; none of its members is used yet.
    /// </summary>
    public class SiteRepositoryManager : ISiteRepositoryManager
    {
    }
}
