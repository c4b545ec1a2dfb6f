/*
 * A JSON response whose value array holds group GUIDs.
 */
using System;
using System.Collections.Generic;

namespace Briretro.IL
{
    public class GetGroupIDsResult
    {
        public IEnumerable<Guid> value { get; set; }
    }
}
