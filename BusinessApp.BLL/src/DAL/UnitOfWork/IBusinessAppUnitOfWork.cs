/*
 * Adds no members; it names the unit of work over the BusinessApp tables.
 */
using Briretro.DAL.UnitOfWork;

namespace BusinessApp.DAL.UnitOfWork
{
    public interface IBusinessAppUnitOfWork : IUnitOfWork
    {
    }
}
