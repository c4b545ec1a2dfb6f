/*
 * Operations on an instance: fetching it, and resyncing its role assignments with a commit flag
 * and a string result. It also manages the instance's metadata definitions, with an option to push
 * them to existing types, and reads or saves the principals that may create sites.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface IInstanceManager
    {
        BA_Instance GetInstanceById(int instanceId, bool onlyIfAdministrator);

        string ReSyncInstanceRoleAssignments(int instanceId, bool commit);

        void UpdateMedataDefnitions(int instanceId, IEnumerable<MetadataDefinitionDto> metadataDefs, bool pushToExistingTypes);

        IEnumerable<MetadataDefinitionDto> GetMetadataDefinitions(int instanceId);

        void RemoveMetadata(int instanceId, int metadataDefId);

        IEnumerable<PrincipalDto> GetSiteCreationPermissions(int instanceId);

        void SaveSiteCreationPermissions(int instanceId, IEnumerable<PrincipalDto> principals);
    }
}
