/*
 * A small repository contract: find by key, add, and a composable query.
 */
using System.Linq;

namespace Briretro.DAL.UnitOfWork
{
    public interface IRepository<T> where T : class
    {
        T GetByKey(object key);

        void Add(T entity);

        IQueryable<T> Query();
    }
}
