/*
 * Category of an FAQ set, holding its questions in order.
 */
using System;
using System.Collections.Generic;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class CategoryDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string PictureUrl { get; set; }
        public bool IsRoot { get; set; }
        public List<QuestionDto> Questions { get; set; }
        /// <summary>
        /// Computed on read as true when any question is not a top FAQ; it is not stored.
        /// </summary>
        public bool ShowShowAllButton { get; set; }
        public int Order { get; set; }
    }
}
