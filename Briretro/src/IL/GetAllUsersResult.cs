/*
 * One page of users; the "odata.nextLink" key, when present, links to the next page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Briretro.IL
{
    public class GetAllUsersResult
    {
        public IEnumerable<UserDetails> value { get; set; }

        [JsonProperty("odata.nextLink")]
        public string odatanextLink { get; set; }
    }
}
