/*
 * A taxonomy term with its id and tagging flag. Its child terms form a tree, and Children starts
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    public class SPTerm
    {
        public string Name { get; set; }

        public Guid Id { get; set; }

        public bool IsAvailableForTagging { get; set; }

        public List<SPTerm> Children { get; set; } = new List<SPTerm>();
    }
}
