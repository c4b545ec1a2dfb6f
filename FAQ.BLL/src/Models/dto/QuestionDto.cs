/*
 * Question with its answer, top-FAQ flag and position within its category; ModernIcon is an object
 * here and JSON in storage.
 */
using System;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class QuestionDto
    {
        public Guid Id { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        public bool IsTopFAQ { get; set; }
        public int Order { get; set; }
        public string Icon { get; set; }
        public IconDto ModernIcon { get; set; }
    }
}
