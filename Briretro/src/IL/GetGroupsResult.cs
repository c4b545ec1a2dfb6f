/*
 * A JSON response whose value array holds Group entries.
 */
using System.Collections.Generic;

namespace Briretro.IL
{
    public class GetGroupsResult
    {
        public IEnumerable<Group> value { get; set; }
    }
}
