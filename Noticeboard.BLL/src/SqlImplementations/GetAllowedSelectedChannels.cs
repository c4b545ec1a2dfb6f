/*
 * Runs one raw SQL query through the Entity Framework context to list, in ascending order, the ids
 * of channels found both among a view's channels and among a principal's chosen channels.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SqlImplementations
{
    /// <summary>
    /// The channels that a view offers and that a principal has selected.
    /// </summary>
    public class GetAllowedSelectedChannels
    {
        private const string Sql =
            "select vc.ChannelID from NB_ViewChannel vc join NB_PrincipalChannel pc on pc.ChannelID = vc.ChannelID " +
            "where vc.ViewID = @p0 and pc.PrincipalID = @p1 order by vc.ChannelID";

        public async Task<Result> Get(Query query)
        {
            using (var db = new MeldeviaContainer())
            {
                // Arguments bind by position to @p0 and @p1, so ViewId must come first; no match
                // gives an empty list.
                return new Result { ChannelIds = await db.Database.SqlQuery<int>(Sql, query.ViewId, query.PrincipalID).ToListAsync() };
            }
        }

        public class Query
        {
            public int PrincipalID { get; set; }

            public int ViewId { get; set; }
        }

        public class Result
        {
            public IEnumerable<int> ChannelIds { get; set; }
        }
    }
}
