using System.Collections.Generic;
using System.Data;

namespace Briretro.DAL.UnitOfWork
{
    public interface IUnitOfWork
    {
        IRepository<T> GetRepository<T>() where T : class;

        void SaveChanges();

        /// <summary>
        /// Runs the command and returns the rows of each result set by column name.
        /// </summary>
        IList<IEnumerable<IDictionary<string, object>>> SqlQuery(string sql, CommandType commandType);
    }
}
