/*
 * An empty contract that declares no members.
 */
namespace SiteRepositoryManager.BLL.Manager
{
    public interface ISiteRepositoryManager
    {
    }
}
