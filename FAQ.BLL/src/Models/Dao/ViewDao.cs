/*
 * Azure Table entity linking a webpart to a set, partitioned by set id with the webpart id as row
 * key, so all views of a set share a partition.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace FAQ.BLL.Models.Dao
{
    public class ViewDao : TableEntity
    {
        public ViewDao(string setId, string webpartId)
        {
            PartitionKey = setId;
            RowKey = webpartId;
        }

        public ViewDao()
        {
        }

        public bool UseGlobalSet { get; set; }
        public string SetId { get; set; }
        public DateTime LastUpdated { get; set; }
        public string PageUrl { get; set; }
    }
}
