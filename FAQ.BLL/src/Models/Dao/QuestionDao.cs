/*
 * Azure Table entity for a question, partitioned by its category id with the question id as row
 * key, so a category's questions are read from one partition.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace FAQ.BLL.Models.Dao
{
    public class QuestionDao : TableEntity
    {
        public QuestionDao(string faqId, string categoryId)
        {
            PartitionKey = categoryId;
            RowKey = faqId;
        }

        public QuestionDao()
        {
        }

        public string Question { get; set; }
        public string Answer { get; set; }
        public bool IsTopFAQ { get; set; }
        public int Order { get; set; }
        public string Icon { get; set; }
        public string ModernIcon { get; set; }
    }
}
