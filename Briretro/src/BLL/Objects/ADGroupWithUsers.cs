/*
 * A directory group together with its users.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    public class ADGroupWithUsers : ADGroup
    {
        public IEnumerable<ADUser> Users { get; set; }
    }
}
