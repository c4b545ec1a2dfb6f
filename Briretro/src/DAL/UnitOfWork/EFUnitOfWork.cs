/*
 * Wraps one DbContext so callers get typed repositories over its sets, commit through SaveChanges,
 * and run raw SQL on the same connection. Every repository it hands out shares the context's
 * change tracker, so entities added through any of them are written together by one SaveChanges
 * call. The unit of work owns the context and disposes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace Briretro.DAL.UnitOfWork
{
    /// <summary>
    /// A unit of work over one Entity Framework context.
    /// </summary>
    public class EFUnitOfWork : IUnitOfWork, IDisposable
    {
        private readonly DbContext _context;

        public EFUnitOfWork(DbContext context)
        {
            _context = context;
        }

        public IRepository<T> GetRepository<T>() where T : class
        {
            // Each call builds a new wrapper, but every wrapper points at this same context's set.
            return new Repository<T>(_context.Set<T>());
        }

        public void SaveChanges()
        {
            _context.SaveChanges();
        }

        public IList<IEnumerable<IDictionary<string, object>>> SqlQuery(string sql, CommandType commandType)
        {
            var results = new List<IEnumerable<IDictionary<string, object>>>();
            var connection = _context.Database.Connection;
            // Opens the connection only when it is closed, and the finally block closes it only in
            // that case, so a connection that was already open stays open.
            var wasOpen = connection.State == ConnectionState.Open;
            if (!wasOpen)
            {
                connection.Open();
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandType = commandType;
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            // An empty result set still adds an empty list, so results[i] is the
                            // i-th result set; for example "SELECT 1 AS A; SELECT 2 AS B" gives
                            // [[{A:1}], [{B:2}]].
                            var rows = new List<IDictionary<string, object>>();
                            while (reader.Read())
                            {
                                // Keys are column names, and database nulls arrive as
                                // DBNull.Value; a result set with two columns of the same name
                                // makes ToDictionary throw.
                                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
                            }
                            results.Add(rows);
                        }
                        while (reader.NextResult());
                    }
                }
            }
            finally
            {
                if (!wasOpen)
                {
                    connection.Close();
                }
            }
            return results;
        }

        public void Dispose()
        {
            _context.Dispose();
        }

        private class Repository<T> : IRepository<T> where T : class
        {
            private readonly DbSet<T> _set;

            public Repository(DbSet<T> set)
            {
                _set = set;
            }

            public T GetByKey(object key)
            {
                // Find looks among tracked entities before it queries, and returns null when no
                // row has the key.
                return _set.Find(key);
            }

            public void Add(T entity)
            {
                _set.Add(entity);
            }

            public IQueryable<T> Query()
            {
                // Returns the DbSet itself, so filters the caller adds run as SQL until the query
                // is materialised.
                return _set;
            }
        }
    }
}
