/*
 * A directory group's id and display name.
 */
using System;

namespace Briretro.BLL.Objects
{
    public class ADGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
