/*
 * Binds EFUnitOfWork to a new BusinessAppContainer, which the unit of work then disposes.
 */
using Briretro.DAL.UnitOfWork;

namespace BusinessApp.DAL.UnitOfWork
{
    public class BusinessAppUnitOfWork : EFUnitOfWork, IBusinessAppUnitOfWork
    {
        public BusinessAppUnitOfWork() : base(new BusinessAppContainer())
        {
        }
    }
}
