/*
 * Creates the api_key table: an autoincrement id, the key's name, hash, prefix, scope, timestamps
 * and public id. It adds a unique index on key_hash and another on public_id. Down drops the
 * table, and its indexes go with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WorldTreasureHunt.Data.Migrations
{
    /// <inheritdoc />
    public partial class ApiKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The lengths of name, key_hash and prefix follow the entity configuration. The
            // 12-character prefix is the start of the secret that the tests compare against.
            // created_by and revoked_at are the only nullable columns.
            migrationBuilder.CreateTable(
                name: "api_key",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    key_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    prefix = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    scope = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<string>(type: "TEXT", nullable: true),
                    revoked_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_api_key", x => x.id);
                });

            // Unique, so a hash finds at most one key when a request is authenticated.
            migrationBuilder.CreateIndex(
                name: "IX_api_key_key_hash",
                table: "api_key",
                column: "key_hash",
                unique: true);

            // Comes from the convention that indexes every PublicId.
            migrationBuilder.CreateIndex(
                name: "IX_api_key_public_id",
                table: "api_key",
                column: "public_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "api_key");
        }
    }
}
