/*
 * An Entity Framework context over the BusinessApp tables. It runs on a connection from
 * MeldeviaContainer.CreateConnection, and OnModelCreating sets the keys and relationships for
 * instances, principals, sites, site types and metadata definitions.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using Briretro.DAL.EF.DAL;
using BusinessApp.Model;

namespace BusinessApp.DAL
{
    /// <summary>
    /// The BusinessApp tables of Meldevia's database.
    /// </summary>
    public class BusinessAppContainer : DbContext
    {
        static BusinessAppContainer()
        {
            // Turns off EF database initialisation, so this context never creates or changes the
            // schema.
            Database.SetInitializer<BusinessAppContainer>(null);
        }

        /// <summary>
        /// The true argument makes the context own the connection and dispose it together with
        /// itself.
        /// </summary>
        public BusinessAppContainer() : base(MeldeviaContainer.CreateConnection(), true)
        {
        }

        public virtual DbSet<BA_Instance> BA_Instance { get; set; }

        public virtual DbSet<BA_Principal> BA_Principal { get; set; }

        public virtual DbSet<BA_Site> BA_Site { get; set; }

        public virtual DbSet<BA_SiteType> BA_SiteType { get; set; }

        public virtual DbSet<BA_MetadataDefinition> BA_MetadataDefinition { get; set; }

        public virtual DbSet<Courses_InstanceConfiguration> Courses_InstanceConfiguration { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Table names equal the class names, for example BA_Site rather than BA_Sites.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Principal and configuration keys are supplied by the caller, not generated by the
            // database.
            modelBuilder.Entity<BA_Principal>().HasKey(p => p.PrincipalId).Property(p => p.PrincipalId).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            modelBuilder.Entity<Courses_InstanceConfiguration>().HasKey(c => c.InstanceId).Property(c => c.InstanceId).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Administrators and SiteCreators each sit in their own join table of InstanceId and
            // PrincipalId, and principals have no navigation back to instances.
            modelBuilder.Entity<BA_Instance>().HasMany(i => i.Administrators).WithMany().Map(m => m.ToTable("BA_InstanceAdministrator").MapLeftKey("InstanceId").MapRightKey("PrincipalId"));
            modelBuilder.Entity<BA_Instance>().HasMany(i => i.SiteCreators).WithMany().Map(m => m.ToTable("BA_InstanceSiteCreator").MapLeftKey("InstanceId").MapRightKey("PrincipalId"));
            // A definition holds an optional Instance_Id column that has no property on the
            // entity.
            modelBuilder.Entity<BA_Instance>().HasMany(i => i.MetadataDefinitions).WithOptional().Map(m => m.MapKey("Instance_Id"));
            modelBuilder.Entity<BA_Principal>().HasMany(p => p.FavouriteSites).WithMany().Map(m => m.ToTable("BA_PrincipalFavouriteSite").MapLeftKey("PrincipalId").MapRightKey("SiteId"));
            // Each association row needs a SiteType_Id, and deleting a site type deletes its
            // association rows.
            modelBuilder.Entity<BA_SiteType>().HasMany(t => t.MetadataDefinitionAssociations).WithRequired().Map(m => m.MapKey("SiteType_Id")).WillCascadeOnDelete(true);
        }
    }
}
