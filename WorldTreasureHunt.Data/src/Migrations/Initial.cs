/*
 * Builds the initial SQLite schema through Entity Framework Core's migration builder. It creates
 * hunts with ordered steps, events that point at a hunt and hold their own ordered steps, teams
 * and players inside an event, and one result row per team and step. Up creates each table only
 * after every table it references, then adds the indexes, so each foreign key names a table that
 * already exists. Down drops each table before the tables it points at. Every table has a long
 * autoincrement id as its primary key and a public_id Guid with its own unique index.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable CA1861 // Avoid constant arrays as arguments

#nullable disable

namespace WorldTreasureHunt.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // hunt references no other table, so it is created first. The Sqlite:Autoincrement
            // annotation makes SQLite emit AUTOINCREMENT, so an id freed by a deleted row is not
            // handed out again; the same holds for every table below. Guid and DateTime columns
            // are stored as TEXT and double columns as REAL, since SQLite has no native Guid or
            // date types.
            migrationBuilder.CreateTable(
                name: "hunt",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    start_latitude = table.Column<double>(type: "REAL", nullable: false),
                    start_longitude = table.Column<double>(type: "REAL", nullable: false),
                    start_heading = table.Column<double>(type: "REAL", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hunt", x => x.id);
                });

            // event repeats the hunt's title, description and start latitude, longitude and
            // heading columns and adds hunt_version. An event row therefore still carries these
            // values by itself, even when hunt_id is empty. hunt_id is nullable here, unlike the
            // parent key of any other table that belongs to a single owner.
            migrationBuilder.CreateTable(
                name: "event",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    hunt_id = table.Column<long>(type: "INTEGER", nullable: true),
                    hunt_version = table.Column<int>(type: "INTEGER", nullable: false),
                    title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    start_latitude = table.Column<double>(type: "REAL", nullable: false),
                    start_longitude = table.Column<double>(type: "REAL", nullable: false),
                    start_heading = table.Column<double>(type: "REAL", nullable: false),
                    mode = table.Column<string>(type: "TEXT", nullable: false),
                    where_max_attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    where_cooldown_seconds = table.Column<int>(type: "INTEGER", nullable: false),
                    starts_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ends_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    closed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    closed_reason = table.Column<string>(type: "TEXT", nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_event", x => x.id);
                    // SetNull leaves a hunt's events in place when the hunt is deleted and only
                    // clears their link. For example, deleting hunt 7 turns hunt_id = 7 into NULL
                    // on each event that pointed at it, while that hunt's hunt_step rows are
                    // removed by the cascade below.
                    table.ForeignKey(
                        name: "FK_event_hunt_hunt_id",
                        column: x => x.hunt_id,
                        principalTable: "hunt",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // hunt_step rows belong to exactly one hunt because hunt_id is not nullable. position
            // orders the steps within that hunt, and target_pano is the only optional column;
            // every text and coordinate field must be supplied on insert.
            migrationBuilder.CreateTable(
                name: "hunt_step",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    hunt_id = table.Column<long>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    target_pano = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    position = table.Column<int>(type: "INTEGER", nullable: false),
                    where_text = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    where_latitude = table.Column<double>(type: "REAL", nullable: false),
                    where_longitude = table.Column<double>(type: "REAL", nullable: false),
                    where_tolerance_km = table.Column<double>(type: "REAL", nullable: false),
                    what_text = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    target_latitude = table.Column<double>(type: "REAL", nullable: false),
                    target_longitude = table.Column<double>(type: "REAL", nullable: false),
                    target_heading = table.Column<double>(type: "REAL", nullable: false),
                    target_pitch = table.Column<double>(type: "REAL", nullable: false),
                    target_distance_meters = table.Column<double>(type: "REAL", nullable: false),
                    target_angle_degrees = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hunt_step", x => x.id);
                    // Cascade removes every step of a hunt when the hunt row is deleted, so
                    // hunt_step rows never outlive their hunt.
                    table.ForeignKey(
                        name: "FK_hunt_step_hunt_hunt_id",
                        column: x => x.hunt_id,
                        principalTable: "hunt",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // event_step has the same columns, types, lengths and nullability as hunt_step, with
            // event_id in place of hunt_id. Keeping them identical lets a step row be written into
            // either table field for field.
            migrationBuilder.CreateTable(
                name: "event_step",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    event_id = table.Column<long>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    target_pano = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    position = table.Column<int>(type: "INTEGER", nullable: false),
                    where_text = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    where_latitude = table.Column<double>(type: "REAL", nullable: false),
                    where_longitude = table.Column<double>(type: "REAL", nullable: false),
                    where_tolerance_km = table.Column<double>(type: "REAL", nullable: false),
                    what_text = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    target_latitude = table.Column<double>(type: "REAL", nullable: false),
                    target_longitude = table.Column<double>(type: "REAL", nullable: false),
                    target_heading = table.Column<double>(type: "REAL", nullable: false),
                    target_pitch = table.Column<double>(type: "REAL", nullable: false),
                    target_distance_meters = table.Column<double>(type: "REAL", nullable: false),
                    target_angle_degrees = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_event_step", x => x.id);
                    // Deleting an event cascades to its steps here. Through the next two tables it
                    // also cascades to the event's teams and players.
                    table.ForeignKey(
                        name: "FK_event_step_event_event_id",
                        column: x => x.event_id,
                        principalTable: "event",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // step_index, phase, where_attempts, cooldown_until and completed_at live on the team,
            // not on the player. Every player of a team therefore shares one progress state. phase
            // and mode are TEXT with no length limit.
            migrationBuilder.CreateTable(
                name: "team",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    event_id = table.Column<long>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    step_index = table.Column<int>(type: "INTEGER", nullable: false),
                    phase = table.Column<string>(type: "TEXT", nullable: false),
                    where_attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    cooldown_until = table.Column<DateTime>(type: "TEXT", nullable: true),
                    progressed_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    completed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_team", x => x.id);
                    // Cascade from event removes the event's teams together with the event.
                    table.ForeignKey(
                        name: "FK_team_event_event_id",
                        column: x => x.event_id,
                        principalTable: "event",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each player row carries both event_id and team_id. session_secret_hash,
            // last_seen_at, last_what_attempt_at, pano, latitude and longitude are nullable, while
            // heading and pitch are not. A new player must therefore supply heading and pitch but
            // may leave its position and session fields empty.
            migrationBuilder.CreateTable(
                name: "player",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    event_id = table.Column<long>(type: "INTEGER", nullable: false),
                    team_id = table.Column<long>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    token_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    status = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    session_epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    session_secret_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    last_seen_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_what_attempt_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    pano = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    latitude = table.Column<double>(type: "REAL", nullable: true),
                    longitude = table.Column<double>(type: "REAL", nullable: true),
                    heading = table.Column<double>(type: "REAL", nullable: false),
                    pitch = table.Column<double>(type: "REAL", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_player", x => x.id);
                    // Deleting an event cascades directly to its players, in addition to reaching
                    // them through their teams.
                    table.ForeignKey(
                        name: "FK_player_event_event_id",
                        column: x => x.event_id,
                        principalTable: "event",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a team row while any player still references it.
                    // Those players must be deleted or given another team_id before the team can
                    // go.
                    table.ForeignKey(
                        name: "FK_player_team_team_id",
                        column: x => x.team_id,
                        principalTable: "team",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The unique index further down allows at most one row per team and step index. The
            // row records when the where part and the what part were solved and which player
            // solved each. All four of those columns are nullable, so a row can exist with neither
            // part solved.
            migrationBuilder.CreateTable(
                name: "team_step_result",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    team_id = table.Column<long>(type: "INTEGER", nullable: false),
                    step_index = table.Column<int>(type: "INTEGER", nullable: false),
                    where_solved_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    where_solved_by_id = table.Column<long>(type: "INTEGER", nullable: true),
                    what_solved_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    what_solved_by_id = table.Column<long>(type: "INTEGER", nullable: true),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_team_step_result", x => x.id);
                    // SetNull on both solver columns keeps a result and its solved_at times when
                    // the solving player is deleted; only the solver id becomes NULL.
                    table.ForeignKey(
                        name: "FK_team_step_result_player_what_solved_by_id",
                        column: x => x.what_solved_by_id,
                        principalTable: "player",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_team_step_result_player_where_solved_by_id",
                        column: x => x.where_solved_by_id,
                        principalTable: "player",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade removes a team's step results together with the team.
                    table.ForeignKey(
                        name: "FK_team_step_result_team_team_id",
                        column: x => x.team_id,
                        principalTable: "team",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Plain indexes on foreign key columns, such as this one, let lookups of children by
            // parent find their rows without a full table scan. They do the same for SQLite's SET
            // NULL and CASCADE actions when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_event_hunt_id",
                table: "event",
                column: "hunt_id");

            // Each table gets a unique index like this one on public_id, so inserting a second row
            // with the same Guid into the same table fails. The schema gives public_id no default
            // value, so every insert must supply one.
            migrationBuilder.CreateIndex(
                name: "IX_event_public_id",
                table: "event",
                column: "public_id",
                unique: true);

            // Two steps of one event cannot share a position. For event 3, positions 0 and 1 are
            // accepted, but a second row with position 1 is rejected. Swapping two steps by
            // updating them one row at a time collides here midway. Because the index leads with
            // event_id, it also serves lookups by event_id alone, and no separate event_id index
            // is created for this table.
            migrationBuilder.CreateIndex(
                name: "IX_event_step_event_id_position",
                table: "event_step",
                columns: new[] { "event_id", "position" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_event_step_public_id",
                table: "event_step",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_hunt_public_id",
                table: "hunt",
                column: "public_id",
                unique: true);

            // The same rule holds per hunt: hunt_id with position is unique, and this index also
            // covers lookups by hunt_id alone.
            migrationBuilder.CreateIndex(
                name: "IX_hunt_step_hunt_id_position",
                table: "hunt_step",
                columns: new[] { "hunt_id", "position" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_hunt_step_public_id",
                table: "hunt_step",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_player_event_id",
                table: "player",
                column: "event_id");

            migrationBuilder.CreateIndex(
                name: "IX_player_public_id",
                table: "player",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_player_team_id",
                table: "player",
                column: "team_id");

            // token_hash must be unique across every player row, whatever their event. Inserting a
            // player whose token_hash matches an existing one fails, and lookups by token_hash go
            // through this index.
            migrationBuilder.CreateIndex(
                name: "IX_player_token_hash",
                table: "player",
                column: "token_hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_team_event_id",
                table: "team",
                column: "event_id");

            migrationBuilder.CreateIndex(
                name: "IX_team_public_id",
                table: "team",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_team_step_result_public_id",
                table: "team_step_result",
                column: "public_id",
                unique: true);

            // This index allows at most one result row per team and step index. For example, team
            // 4 can have rows for step_index 0 and 1 but not two rows for step_index 1. It also
            // covers lookups by team_id, so no separate team_id index exists for this table.
            migrationBuilder.CreateIndex(
                name: "IX_team_step_result_team_id_step_index",
                table: "team_step_result",
                columns: new[] { "team_id", "step_index" },
                unique: true);

            // An index on each solver column lets the SET NULL action find the affected result
            // rows when a player is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_team_step_result_what_solved_by_id",
                table: "team_step_result",
                column: "what_solved_by_id");

            migrationBuilder.CreateIndex(
                name: "IX_team_step_result_where_solved_by_id",
                table: "team_step_result",
                column: "where_solved_by_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that reference others are dropped first. Each step table goes before its
            // parent, team_step_result before player and team, and player before team. This way no
            // table is dropped while a remaining table still references it.
            migrationBuilder.DropTable(
                name: "event_step");

            migrationBuilder.DropTable(
                name: "hunt_step");

            migrationBuilder.DropTable(
                name: "team_step_result");

            migrationBuilder.DropTable(
                name: "player");

            migrationBuilder.DropTable(
                name: "team");

            // event is dropped after team, player and event_step, which all reference it. hunt
            // comes last because event and hunt_step both reference it.
            migrationBuilder.DropTable(
                name: "event");

            migrationBuilder.DropTable(
                name: "hunt");
        }
    }
}
