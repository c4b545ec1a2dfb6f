/*
 * Binds a webpart to a set. FaqSet is filled on read, and on write it supplies either a private
 * set's content or a global set's Id.
 */
using System;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class ViewDto
    {
        public Guid Id { get; set; }
        public string WebpartId { get; set; }
        public bool UseGlobalSet { get; set; }
        public SetDto FaqSet { get; set; }
        public DateTime LastUpdated { get; set; }
        public string PageUrl { get; set; }
    }
}
