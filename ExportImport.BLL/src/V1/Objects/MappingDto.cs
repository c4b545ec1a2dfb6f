/*
 * One From-to-To string pair, stored as an ExportImport_Mapping row.
 */
namespace ExportImport.BLL.V1.Objects
{
    public class MappingDto
    {
        public string From { get; set; }

        public string To { get; set; }
    }
}
