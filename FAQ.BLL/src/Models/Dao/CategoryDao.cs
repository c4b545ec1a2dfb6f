/*
 * Azure Table entity for a category: categories of one set share a partition keyed by the set id,
 * with the category id as row key.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace FAQ.BLL.Models.Dao
{
    public class CategoryDao : TableEntity
    {
        public CategoryDao(string categoryId, string setId)
        {
            PartitionKey = setId;
            RowKey = categoryId;
        }

        public CategoryDao()
        {
        }

        public string Title { get; set; }
        public string PictureUrl { get; set; }
        public bool IsRoot { get; set; }
        public int Order { get; set; }
    }
}
