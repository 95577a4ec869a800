/*
 * Maps TabDataStore onto TabDataStores and declares the required columns and the two indexes that
 * the migrations create.
 */
using DataHub.Database.Entities;
using Microsoft.EntityFrameworkCore;

namespace DataHub.Database.DBContext
{
    /// <summary>
    /// Writing context of the data hub; the migrations are made for this context.
    /// </summary>
    public class DataHubDBContext : DbContext
    {
        public DataHubDBContext(DbContextOptions<DataHubDBContext> options) : base(options)
        {
        }

        /// <summary>
        /// Protected and non-generic, so ReadOnlyDBContext can pass its own
        /// DbContextOptions&lt;ReadOnlyDBContext&gt; and reuse this model.
        /// </summary>
        protected DataHubDBContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<TabDataStore> TabDataStores { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TabDataStore>(entity =>
            {
                // Required makes the column NOT NULL; any change here needs a new migration to
                // keep the database and the snapshot in step.
                entity.Property(e => e.Type).IsRequired();
                entity.Property(e => e.Identitytoken).IsRequired();
                // The property order sets the index column order, matching
                // IX_TabDataStores_Type_Direction_Sended.
                entity.HasIndex(e => new { e.Type, e.Direction, e.Sended });
                entity.HasIndex(e => new { e.Mandanttoken, e.Type });
            });
        }
    }
}
