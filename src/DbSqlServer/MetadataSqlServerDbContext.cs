using GALREVAN.Metadata.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Metadata.DbSqlServer
{
    /// <summary>
    /// The EF Core context of the metadata tables.
    /// </summary>
    public class MetadataSqlServerDbContext : DbContext
    {
        public MetadataSqlServerDbContext(DbContextOptions<MetadataSqlServerDbContext> options) : base(options)
        {
        }

        public DbSet<MetaClass> MetaClasses { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // One code may live in several applications, and its Id is derived from the code alone.
            modelBuilder.Entity<MetaClass>().HasKey(x => new { x.Id, x.ApplicationId });
        }
    }
}
