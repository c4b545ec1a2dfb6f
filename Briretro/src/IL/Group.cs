/*
 * A group read from JSON; GetId parses objectId and throws when it is not a GUID.
 */
using System;
using Newtonsoft.Json;

namespace Briretro.IL
{
    public class Group
    {
        public string objectId { get; set; }

        public string displayName { get; set; }

        [JsonIgnore]
        public Guid GetId => Guid.Parse(objectId);
    }
}
