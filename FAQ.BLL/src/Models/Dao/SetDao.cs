/*
 * Azure Table entity for a set; its partition key is the IsGlobal flag as text ("True" or
 * "False"), which splits global sets from private ones.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace FAQ.BLL.Models.Dao
{
    public class SetDao : TableEntity
    {
        public SetDao(string setId, bool global)
        {
            PartitionKey = global.ToString();
            RowKey = setId;
        }

        public SetDao()
        {
        }

        public string Title { get; set; }
        public bool IsGlobal { get; set; }
    }
}
