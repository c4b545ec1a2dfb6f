/*
 * Reads and replaces the ExportImport_Mapping rows through a short-lived MeldeviaContainer on each
 * call.
 */
using System.Linq;
using Briretro.DAL.EF.DAL;
using ExportImport.BLL.V1.Objects;

namespace ExportImport.BLL.Managers
{
    public class MappingsManager
    {
        public MappingCollectionDto GetMappings()
        {
            using (var db = new MeldeviaContainer())
            {
                // Ordered by Id, so repeated reads return the rows in the same order.
                return new MappingCollectionDto { Mappings = db.ExportImport_Mapping.OrderBy(m => m.Id).Select(m => new MappingDto { From = m.From, To = m.To }).ToList() };
            }
        }

        /// <summary>
        /// Replaces the stored mappings with the given ones.
        /// </summary>
        public void UpdateMappings(MappingCollectionDto dto)
        {
            using (var db = new MeldeviaContainer())
            {
                // RemoveRange loads every row in order to mark it deleted, and the single
                // SaveChanges writes the deletions and the inserts together.
                db.ExportImport_Mapping.RemoveRange(db.ExportImport_Mapping);
                // A null dto or a null Mappings list adds nothing, which leaves the table empty.
                db.ExportImport_Mapping.AddRange((dto?.Mappings ?? new System.Collections.Generic.List<MappingDto>()).Select(m => new ExportImport_Mapping { From = m.From, To = m.To }));
                db.SaveChanges();
            }
        }
    }
}
