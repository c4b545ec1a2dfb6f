using System.Collections.Generic;

namespace ExportImport.BLL.V1.Objects
{
    /// <summary>
    /// The mappings that an import uses to translate addresses of the exported tenant into this one.
    /// </summary>
    public class MappingCollectionDto
    {
        public List<MappingDto> Mappings { get; set; } = new List<MappingDto>();
    }
}
