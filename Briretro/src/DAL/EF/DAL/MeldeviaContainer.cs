/*
 * Entity Framework context over the SQLite database. Each instance opens its own connection from
 * the static ConnectionString, which can be set before contexts are created. The model follows the
 * existing tables: singular table names, NB_Item keyed on ItemID, and FAQ sets, categories,
 * questions and views linked by required relations that cascade on delete.
 */
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>
    /// Meldevia's database, mapped onto the existing schema (App_Data/Meldevia.sql).
    /// </summary>
    public class MeldeviaContainer : DbContext
    {
        static MeldeviaContainer()
        {
            // Without an initializer, Entity Framework never creates or checks the schema; the
            // database must already match the model.
            Database.SetInitializer<MeldeviaContainer>(null);
        }

        /// <summary>
        /// Passing true makes the context own the connection and dispose it along with itself.
        /// </summary>
        public MeldeviaContainer() : base(CreateConnection(), true)
        {
        }

        /// <summary>
        /// The SQLite connection string; by default the one named MeldeviaContainer in the configuration.
        /// </summary>
        public static string ConnectionString { get; set; } = ConfigurationManager.ConnectionStrings["MeldeviaContainer"]?.ConnectionString;

        public virtual DbSet<FAQ_Set> FAQ_Set { get; set; }

        public virtual DbSet<FAQ_View> FAQ_View { get; set; }

        public virtual DbSet<FAQ_Category> FAQ_Category { get; set; }

        public virtual DbSet<FAQ_Question> FAQ_Question { get; set; }

        public virtual DbSet<Manual> Manual { get; set; }

        public virtual DbSet<Version_Sitecollections> Version_Sitecollections { get; set; }

        public virtual DbSet<Version_Application> Version_Application { get; set; }

        public virtual DbSet<NB_Item> NB_Item { get; set; }

        public virtual DbSet<Principal> Principal { get; set; }

        public virtual DbSet<ExportImport_Mapping> ExportImport_Mapping { get; set; }

        /// <summary>
        /// The System.Data.SQLite provider must be registered with DbProviderFactories, or
        /// GetFactory throws.
        /// </summary>
        public static DbConnection CreateConnection()
        {
            var connection = DbProviderFactories.GetFactory("System.Data.SQLite").CreateConnection();
            // The connection string is read on each creation, so a change to ConnectionString
            // affects only contexts created afterwards.
            connection.ConnectionString = ConnectionString;
            return connection;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this convention Entity Framework would look for plural table names, such as
            // Principals instead of Principal.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // ItemID does not follow the Id naming convention, so NB_Item's key must be declared.
            modelBuilder.Entity<NB_Item>().HasKey(i => i.ItemID);
            // Deleting a set deletes its categories, and in turn their questions.
            modelBuilder.Entity<FAQ_Category>().HasRequired(c => c.FAQ_Set).WithMany(s => s.FAQ_Category).WillCascadeOnDelete(true);
            modelBuilder.Entity<FAQ_Question>().HasRequired(q => q.FAQ_Category).WithMany(c => c.FAQ_Question).WillCascadeOnDelete(true);
            // Deleting a set also deletes the views that show it.
            modelBuilder.Entity<FAQ_View>().HasRequired(v => v.FAQ_Set).WithMany(s => s.FAQ_View).WillCascadeOnDelete(true);
        }
    }
}
