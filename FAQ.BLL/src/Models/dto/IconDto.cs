/*
 * Modern icon settings, which the manager stores as a JSON string in a question's ModernIcon
 * column.
 */
using System;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class IconDto
    {
        public string Icon { get; set; }

        public string Color { get; set; }

        public string backgroundColor { get; set; }
    }
}
