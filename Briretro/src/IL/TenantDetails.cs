/*
 * A JSON response whose value list holds tenant entries, each with a type, an id and a display
 * name.
 */
using System.Collections.Generic;

namespace Briretro.IL
{
    public class TenantDetails
    {
        public List<TenantDetail> value { get; set; }
    }

    public class TenantDetail
    {
        public string objectType { get; set; }

        public string objectId { get; set; }

        public string displayName { get; set; }
    }
}
