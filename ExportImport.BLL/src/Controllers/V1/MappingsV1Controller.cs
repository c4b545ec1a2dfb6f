/*
 * Exposes the export/import mappings over HTTP for administrators. GET returns the whole mapping
 * collection from the injected MappingsManager, and POST passes a full collection back to that
 * manager to apply.
 */
using System.Collections.Generic;
using System.Web.Http;
using ExportImport.BLL.Controllers.Attributes;
using ExportImport.BLL.Managers;
using ExportImport.BLL.V1.Objects;
using Briretro.BLL.Attributes;

namespace ExportImport.BLL.Controllers.V1
{
    /// <summary>
    /// Recursive node with a label, a path and a list of child nodes.
    /// </summary>
    public class TreeNode
    {
        public string Label;
        public string Path;
        public List<TreeNode> Children;
    }

    /// <summary>
    /// This is the controller for the export/import mappings
    /// </summary>
    [MeldeviaAdminsOnlyOrMergedDatabase(Briretro.BLL.Objects.MeldeviaRole.Administrator)]
    [RoutePrefix("api/meldevia/exportimport/{version}/mappings")]
    [APIVersion("ExportImport", "1.0.0.0")]
    public class MappingsV1Controller : ApiController
    {
        private readonly MappingsManager _mappingsManager;

        public MappingsV1Controller(MappingsManager mappingsManager)
        {
            _mappingsManager = mappingsManager;
        }

        [HttpGet]
        [Route]
        public MappingCollectionDto Get()
        {
            return _mappingsManager.GetMappings();
        }

        /// <summary>
        /// Shares the prefix route with Get. Ok with no body is returned only after UpdateMappings
        /// completes without throwing.
        /// </summary>
        [HttpPost]
        [Route]
        public IHttpActionResult Update(MappingCollectionDto updateDto)
        {
            _mappingsManager.UpdateMappings(updateDto);
            return Ok();
        }
    }
}
