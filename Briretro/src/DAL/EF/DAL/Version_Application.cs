/*
 * A row that records a client id; EnsureDatabase adds one when it creates the database.
 */
namespace Briretro.DAL.EF.DAL
{
    public class Version_Application
    {
        public int Id { get; set; }

        public string ClientId { get; set; }
    }
}
