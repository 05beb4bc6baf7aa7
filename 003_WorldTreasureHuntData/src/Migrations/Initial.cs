using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WorldTreasureHunt.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped before the tables they reference, with hunt and event last, so
            // that no dropped table is still the target of a remaining foreign key.
            migrationBuilder.DropTable(
                name: "event_step");

            migrationBuilder.DropTable(
                name: "hunt_step");

            migrationBuilder.DropTable(
                name: "team_step_result");

            migrationBuilder.DropTable(
                name: "player");

            // Team goes after player and team_step_result.
            migrationBuilder.DropTable(
                name: "team");

            migrationBuilder.DropTable(
                name: "event");

            migrationBuilder.DropTable(
                name: "hunt");
        }
    }
}
