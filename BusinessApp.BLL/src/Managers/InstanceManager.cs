/*
 * Handles instance-level settings: the metadata definitions an instance offers, how often each is
 * used, and the principals allowed to create sites. Write methods first look the instance up
 * through GetInstanceById and return quietly when it is missing. They then change collections
 * through the unit of work and save. Principals are referenced through local rows keyed by
 * principal id, which are created on demand after the principal manager has resolved them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using SiteRepositoryManager.BLL.Manager;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using IUnitOfWork = Briretro.DAL.UnitOfWork.IUnitOfWork;

namespace BusinessApp.BLL.Managers
{
    public partial class InstanceManager : IInstanceManager
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISiteRepositoryManager _siteRepositoryManager;
        private readonly IPrincipalManager _principalManager;
        private readonly IRightsManager _rightsManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public InstanceManager(IBusinessAppUnitOfWork unitOfWork, ISiteRepositoryManager siteRepositoryManager, IPrincipalManager principalManager, IRightsManager rightsManager, ISharepointContextFactory sharepointContextFactory)
        {
            _unitOfWork = unitOfWork;
            _siteRepositoryManager = siteRepositoryManager;
            _principalManager = principalManager;
            _rightsManager = rightsManager;
            _sharepointContextFactory = sharepointContextFactory;
        }

        public string ReSyncInstanceRoleAssignments(int instanceId, bool commit)
        {
            // The site manager is resolved from the container at call time rather than injected.
            // Each approved site the user can access gets an app-only client context, which is
            // opened and disposed at once.
            var sites = Ioc.Resolve<ISiteManager>().GetWhereUserHasAccess(instanceId, SiteStatus.Approved);
            
            foreach (var site in sites)
            {
                using (_sharepointContextFactory.GetAppOnlyClientContext(site.Url)) { }
            }

            return "";
        }

        /// <summary>
        /// Each incoming definition is inserted when its Id matches no stored definition and is
        /// otherwise updated in place; all changes are saved together at the end.
        /// </summary>
        public void UpdateMedataDefnitions(int instanceId, IEnumerable<MetadataDefinitionDto> metadataDefs, bool pushToExistingTypes)
        {
            // take changes metadata defns, apply to instance
            var instance = GetInstanceById(instanceId, true);
            if (instance == null) return;

            // Apply changes and push to all existing site types?
            foreach (var metadataDef in metadataDefs)
            {
                var metadataDefinitionRepository = _unitOfWork.GetRepository<BA_MetadataDefinition>();
                var existingDefn = metadataDefinitionRepository.GetByKey(metadataDef.Id);
                if (existingDefn == null)
                {   //new metadata defn
                    existingDefn = AutoMapper.Mapper.Map<BA_MetadataDefinition>(metadataDef);
                    metadataDefinitionRepository.Add(existingDefn);
                    instance.MetadataDefinitions.Add(existingDefn);
                }
                else
                {   //already exists update 
                    // A modifiable definition takes every field; a deletable one is renamed
                    // through Name and any other through SetDisplayName. A non-modifiable
                    // definition only gets a new display name.
                    if (existingDefn.CanBeModified())
                    {   //Update ALL Columns
                        if (existingDefn.CanBeDeleted())
                        {
                            existingDefn.Name = metadataDef.Name;
                        }
                        else
                        {
                            existingDefn.SetDisplayName(metadataDef.Name);
                        }
                        existingDefn.Type = metadataDef.Type;
                        existingDefn.Definition = metadataDef.Definition;
                        existingDefn.Required = metadataDef.Required;
                        existingDefn.HideOnDisplayForm = metadataDef.HideOnDisplayForm;
                        existingDefn.HideOnEditForm = metadataDef.HideOnEditForm;
                        existingDefn.HideOnNewForm = metadataDef.HideOnNewForm;
                    }
                    else
                    {   // Only Allow Changing Displayname
                        existingDefn.SetDisplayName(metadataDef.Name);
                    }
                }
                // update into all existing site types
                if (pushToExistingTypes)
                {
                    var siteTypeRepository = _unitOfWork.GetRepository<BA_SiteType>();
                    var siteTypes = siteTypeRepository.Query().Where(s => s.InstanceId == instanceId).ToList();
                    // Site types that already reference this definition are skipped, so repeated
                    // pushes add no duplicate associations.
                    foreach (var siteType in siteTypes.Where(s => !s.MetadataDefinitionAssociations.Any(a => a.BA_MetadataDefinition == existingDefn)))
                    {   
                        // SortOrder is the current association count, so the definition goes last;
                        // e.g. a type with 3 associations gets it at 3.
                        siteType.MetadataDefinitionAssociations.Add(new BA_SiteTypeMetadataDefinition() { BA_MetadataDefinition = existingDefn, SortOrder = siteType.MetadataDefinitionAssociations.Count });
                    }
                }
            }
            
            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Returns an empty list for an unknown instance. Otherwise it returns one DTO per
        /// definition, with NumberOfUsages filled from a single grouped count query.
        /// </summary>
        public IEnumerable<MetadataDefinitionDto> GetMetadataDefinitions(int instanceId)
        {
            var metadataDefinitionDtos = new List<MetadataDefinitionDto>();

            var instance = _unitOfWork.GetRepository<BA_Instance>().GetByKey(instanceId);
            if (instance == null) return metadataDefinitionDtos; //Return Nothing

            var metadataDefinitions = instance.MetadataDefinitions.ToList(); //Get Values & Store

            foreach (var metadataDefinition in metadataDefinitions)
            {
                var metadataDefinitionDto = AutoMapper.Mapper.Map<MetadataDefinitionDto>(metadataDefinition);
                // A definition with no BA_Metadata rows gets no row from the query and stays at 0.
                metadataDefinitionDto.NumberOfUsages = 0;
                metadataDefinitionDtos.Add(metadataDefinitionDto);
            }

            // This guard matters because Aggregate without a seed throws on an empty sequence.
            // With ids 4, 7 and 9 the list reads "4, 7, 9".
            if (metadataDefinitions.Any())
            {
                // get counts of usages
                var usageCounts = _unitOfWork.SqlQuery(
                    "select MetadataDefinition_Id, count(*) as count from BA_Metadata where MetadataDefinition_Id in (" +
                    metadataDefinitions.Select(def => def.Id.ToString()).Aggregate((a, b) => a + ", " + b) +
                    ") GROUP by MetadataDefinition_Id", CommandType.Text);

                foreach (var dr in usageCounts[0])
                {
                    // The first result set is read, and each row's id picks its DTO. First would
                    // throw for an id not in the list, but the IN clause keeps every id in it.
                    metadataDefinitionDtos.First(r => r.Id == (int)dr["MetadataDefinition_Id"]).NumberOfUsages = Convert.ToInt32(dr["count"]);
                }
            }

            return metadataDefinitionDtos;

        }

        public void RemoveMetadata(int instanceId, int metadataDefId)
        {
            var instance = GetInstanceById(instanceId, true);
            if (instance == null) return;
            var metaDef = _unitOfWork.GetRepository<BA_MetadataDefinition>().GetByKey(metadataDefId);
            // Only deletable definitions are removed from the instance's collection; any other is
            // left as it is, with no signal.
            if (metaDef != null && metaDef.CanBeDeleted())
            { //delete
                instance.MetadataDefinitions.Remove(metaDef);
                _unitOfWork.SaveChanges();
            }
        }

        public IEnumerable<PrincipalDto> GetSiteCreationPermissions(int instanceId)
        {
            // A missing instance and an instance with no site creators both yield an empty array,
            // without a call to the principal manager.
            var principalIds = GetInstanceById(instanceId, true)?.SiteCreators.Select(s => s.PrincipalId).ToList() ?? new List<int>();
            if (!principalIds.Any()) return new PrincipalDto[0];

            return _principalManager.GetPrincipalByIds(principalIds);
        }

        public void SaveSiteCreationPermissions(int instanceId, IEnumerable<PrincipalDto> principals)
        {
            var instance = GetInstanceById(instanceId, true);
            if (instance == null) return;
            // Principals are resolved before the old set is cleared, and the cleared set is then
            // refilled. The input therefore fully replaces it, and an empty input leaves no site
            // creators.
            var principalIds = _principalManager.EnsurePrincipals(principals).Select(p => p.PrincipalID).ToList();
            
            instance.SiteCreators.Clear();

            foreach (var id in principalIds)
            {
                // A local principal row is reused when one exists for the id and is created
                // otherwise, as when adding administrators.
                var siteCreator = _unitOfWork.GetRepository<Model.BA_Principal>().GetByKey(id);
                if (siteCreator == null)
                {
                    siteCreator = new Model.BA_Principal
                    {
                        PrincipalId = id
                    };

                    _unitOfWork.GetRepository<Model.BA_Principal>().Add(siteCreator);
                }

                instance.SiteCreators.Add(siteCreator);
            }

            _unitOfWork.SaveChanges();


        }
    }
}
