/*
 * Contract for asking whether a named feature is switched on.
 */
namespace Briretro.BLL.Managers
{
    public interface IFeatureToggleManager
    {
        bool IsActive(string featureName);
    }
}
