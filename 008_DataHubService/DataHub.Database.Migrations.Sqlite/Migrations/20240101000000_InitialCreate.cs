/*
 * Builds the SQLite schema for DataHubDBContext: Up creates TabDataStores with its key and two
 * composite indexes, and Down removes it again. Column types follow SQLite's storage classes, so
 * Guid and DateTime values are stored as TEXT and Direction as INTEGER. Table shape and index
 * names must stay in step with DataHubDBContextModelSnapshot and with OnModelCreating.
 */
using DataHub.Database.DBContext;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DataHub.Database.Migrations.Sqlite.Migrations
{
    /// <summary>
    /// Creates the one table of the data hub, TabDataStores, holding events and messages.
    /// </summary>
    [DbContext(typeof(DataHubDBContext))]
    [Migration("20240101000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Identitytoken and Type are the only NOT NULL strings, matching IsRequired in the
        /// context; DataTimeStamp is the only nullable DateTime.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TabDataStores",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sended = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Identitytoken = table.Column<string>(type: "TEXT", nullable: false),
                    Mandanttoken = table.Column<string>(type: "TEXT", nullable: true),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Data = table.Column<string>(type: "TEXT", nullable: true),
                    Tag = table.Column<string>(type: "TEXT", nullable: true),
                    DataTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_TabDataStores", x => x.Id));

            // With Mandanttoken leading, this index serves queries that filter on the mandant
            // alone or together with Type; a filter on Type alone cannot seek into it.
            migrationBuilder.CreateIndex(
                name: "IX_TabDataStores_Mandanttoken_Type",
                table: "TabDataStores",
                columns: new[] { "Mandanttoken", "Type" });

            // Serves filters on Type and Direction combined with a range or ordering on Sended,
            // for example events of one type newer than a given time.
            migrationBuilder.CreateIndex(
                name: "IX_TabDataStores_Type_Direction_Sended",
                table: "TabDataStores",
                columns: new[] { "Type", "Direction", "Sended" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes both indexes with it, so no separate DropIndex is needed.
            migrationBuilder.DropTable(name: "TabDataStores");
        }
    }
}
