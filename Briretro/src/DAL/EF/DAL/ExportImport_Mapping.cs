/*
 * A database row that maps one value, From, to another, To.
 */
namespace Briretro.DAL.EF.DAL
{
    public class ExportImport_Mapping
    {
        public int Id { get; set; }

        public string From { get; set; }

        public string To { get; set; }
    }
}
