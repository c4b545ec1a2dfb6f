/*
 * A group's GUID and name, with its users held in a mutable list.
 */
using System;
using System.Collections.Generic;

namespace Briretro.IL
{
    public class GroupWithUsers
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<UserDetails> Users { get; set; }
    }
}
