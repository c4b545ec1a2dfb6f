/*
 * A principal keyed by a caller-supplied id, with its favourite sites.
 */
using System.Collections.Generic;

namespace BusinessApp.Model
{
    public class BA_Principal
    {
        public int PrincipalId { get; set; }

        public virtual ICollection<BA_Site> FavouriteSites { get; set; } = new List<BA_Site>();
    }
}
