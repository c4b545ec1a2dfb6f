/*
 * Pairs a list of Reach channels with a group id held as a string.
 */
using System.Collections.Generic;
using NoticeboardReachSyncEngine.Model.ReachModel;

namespace NoticeboardReachSyncEngine.Model
{
    public class ReachNewsConfigurationOutput
    {
       public List<Channel> ReachChannels { get; set; }
       public string ReachGroupId { get; set; }
    }
   
}
