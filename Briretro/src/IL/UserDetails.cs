/*
 * A user read from JSON, with lower-case property names matching its keys; accountEnabled is
 * nullable, so a missing key leaves it null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Briretro.IL
{
    public class UserDetails
    {
        public string objectType { get; set; }

        public string objectId { get; set; }

        public bool? accountEnabled { get; set; }

        public string department { get; set; }

        public string displayName { get; set; }

        public string mail { get; set; }

        public List<string> otherMails { get; set; }

        public string userPrincipalName { get; set; }

        /// <summary>
        /// Kept out of JSON; Guid.Parse throws on a null or malformed objectId.
        /// </summary>
        [JsonIgnore]
        public Guid GetId => Guid.Parse(objectId);
    }
}
