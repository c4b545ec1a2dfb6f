/*
 * FAQ set; on save, the manager adds a root category to Categories if none is marked root.
 */
using System;
using System.Collections.Generic;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class SetDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public List<CategoryDto> Categories { get; set; }
        public bool IsGlobal { get; set; }
    }
}
