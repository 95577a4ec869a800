/*
 * Records the model as it stands after the last migration. EF Core compares it with the current
 * DataHubDBContext model when a new migration is added, so it must describe the same table as
 * InitialCreate.
 */
using DataHub.Database.DBContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace DataHub.Database.Migrations.Sqlite.Migrations
{
    [DbContext(typeof(DataHubDBContext))]
    partial class DataHubDBContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // The entity is named by its CLR type name as a string, so renaming or moving
            // TabDataStore shows up as a model change.
            modelBuilder.Entity("DataHub.Database.Entities.TabDataStore", b =>
            {
                // ValueGeneratedOnAdd means EF generates the Guid itself when an entity with an
                // empty Id is added.
                b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");
                b.Property<string>("Data").HasColumnType("TEXT");
                b.Property<DateTime?>("DataTimeStamp").HasColumnType("TEXT");
                b.Property<int>("Direction").HasColumnType("INTEGER");
                // IsRequired here and on Type matches the NOT NULL columns of the migration.
                b.Property<string>("Identitytoken").IsRequired().HasColumnType("TEXT");
                b.Property<string>("Mandanttoken").HasColumnType("TEXT");
                b.Property<DateTime>("Sended").HasColumnType("TEXT");
                b.Property<string>("Tag").HasColumnType("TEXT");
                b.Property<string>("Type").IsRequired().HasColumnType("TEXT");

                b.HasKey("Id");

                // Uses the same column order as the migration's indexes; changing the order counts
                // as a different index.
                b.HasIndex("Mandanttoken", "Type");

                b.HasIndex("Type", "Direction", "Sended");

                b.ToTable("TabDataStores");
            });
        }
    }
}
