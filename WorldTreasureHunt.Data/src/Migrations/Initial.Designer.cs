using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Domain.Hunts;

#nullable disable

namespace WorldTreasureHunt.Data.Migrations
{
    [DbContext(typeof(WorldTreasureHuntDbContext))]
    [Migration("20261116150442_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Event", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime?>("ClosedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("closed_at");

                    b.Property<string>("ClosedReason")
                        .HasColumnType("TEXT")
                        .HasColumnName("closed_reason");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<DateTime?>("EndsAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("ends_at");

                    b.Property<long?>("HuntId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("hunt_id");

                    b.Property<int>("HuntVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("hunt_version");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("mode");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<double>("StartHeading")
                        .HasColumnType("REAL")
                        .HasColumnName("start_heading");

                    b.Property<double>("StartLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("start_latitude");

                    b.Property<double>("StartLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("start_longitude");

                    b.Property<DateTime>("StartsAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("starts_at");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<int>("WhereCooldownSeconds")
                        .HasColumnType("INTEGER")
                        .HasColumnName("where_cooldown_seconds");

                    b.Property<int>("WhereMaxAttempts")
                        .HasColumnType("INTEGER")
                        .HasColumnName("where_max_attempts");

                    b.HasKey("Id");

                    b.HasIndex("HuntId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("event", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.EventStep", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<long>("EventId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("event_id");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<double>("TargetAngleDegrees")
                        .HasColumnType("REAL")
                        .HasColumnName("target_angle_degrees");

                    b.Property<double>("TargetDistanceMeters")
                        .HasColumnType("REAL")
                        .HasColumnName("target_distance_meters");

                    b.Property<double>("TargetHeading")
                        .HasColumnType("REAL")
                        .HasColumnName("target_heading");

                    b.Property<double>("TargetLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("target_latitude");

                    b.Property<double>("TargetLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("target_longitude");

                    b.Property<string>("TargetPano")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("target_pano");

                    b.Property<double>("TargetPitch")
                        .HasColumnType("REAL")
                        .HasColumnName("target_pitch");

                    b.Property<string>("WhatText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("what_text");

                    b.Property<double>("WhereLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("where_latitude");

                    b.Property<double>("WhereLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("where_longitude");

                    b.Property<string>("WhereText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("where_text");

                    b.Property<double>("WhereToleranceKm")
                        .HasColumnType("REAL")
                        .HasColumnName("where_tolerance_km");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("EventId", "Position")
                        .IsUnique();

                    b.ToTable("event_step", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Player", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<long>("EventId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("event_id");

                    b.Property<double>("Heading")
                        .HasColumnType("REAL")
                        .HasColumnName("heading");

                    b.Property<DateTime?>("LastSeenAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_seen_at");

                    b.Property<DateTime?>("LastWhatAttemptAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_what_attempt_at");

                    b.Property<double?>("Latitude")
                        .HasColumnType("REAL")
                        .HasColumnName("latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnType("REAL")
                        .HasColumnName("longitude");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Pano")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("pano");

                    b.Property<double>("Pitch")
                        .HasColumnType("REAL")
                        .HasColumnName("pitch");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<int>("SessionEpoch")
                        .HasColumnType("INTEGER")
                        .HasColumnName("session_epoch");

                    b.Property<string>("SessionSecretHash")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("session_secret_hash");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<long>("TeamId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("team_id");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("token_hash");

                    b.HasKey("Id");

                    b.HasIndex("EventId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("TeamId");

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.ToTable("player", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Team", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("completed_at");

                    b.Property<DateTime?>("CooldownUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("cooldown_until");

                    b.Property<long>("EventId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("event_id");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("phase");

                    b.Property<DateTime>("ProgressedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("progressed_at");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<int>("StepIndex")
                        .HasColumnType("INTEGER")
                        .HasColumnName("step_index");

                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<int>("WhereAttempts")
                        .HasColumnType("INTEGER")
                        .HasColumnName("where_attempts");

                    b.HasKey("Id");

                    b.HasIndex("EventId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("team", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.TeamStepResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<int>("StepIndex")
                        .HasColumnType("INTEGER")
                        .HasColumnName("step_index");

                    b.Property<long>("TeamId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("team_id");

                    b.Property<DateTime?>("WhatSolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("what_solved_at");

                    b.Property<long?>("WhatSolvedById")
                        .HasColumnType("INTEGER")
                        .HasColumnName("what_solved_by_id");

                    b.Property<DateTime?>("WhereSolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("where_solved_at");

                    b.Property<long?>("WhereSolvedById")
                        .HasColumnType("INTEGER")
                        .HasColumnName("where_solved_by_id");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("WhatSolvedById");

                    b.HasIndex("WhereSolvedById");

                    b.HasIndex("TeamId", "StepIndex")
                        .IsUnique();

                    b.ToTable("team_step_result", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Hunts.Hunt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<double>("StartHeading")
                        .HasColumnType("REAL")
                        .HasColumnName("start_heading");

                    b.Property<double>("StartLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("start_latitude");

                    b.Property<double>("StartLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("start_longitude");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("hunt", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Hunts.HuntStep", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<long>("HuntId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("hunt_id");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER")
                        .HasColumnName("position");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<double>("TargetAngleDegrees")
                        .HasColumnType("REAL")
                        .HasColumnName("target_angle_degrees");

                    b.Property<double>("TargetDistanceMeters")
                        .HasColumnType("REAL")
                        .HasColumnName("target_distance_meters");

                    b.Property<double>("TargetHeading")
                        .HasColumnType("REAL")
                        .HasColumnName("target_heading");

                    b.Property<double>("TargetLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("target_latitude");

                    b.Property<double>("TargetLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("target_longitude");

                    b.Property<string>("TargetPano")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("target_pano");

                    b.Property<double>("TargetPitch")
                        .HasColumnType("REAL")
                        .HasColumnName("target_pitch");

                    b.Property<string>("WhatText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("what_text");

                    b.Property<double>("WhereLatitude")
                        .HasColumnType("REAL")
                        .HasColumnName("where_latitude");

                    b.Property<double>("WhereLongitude")
                        .HasColumnType("REAL")
                        .HasColumnName("where_longitude");

                    b.Property<string>("WhereText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("where_text");

                    b.Property<double>("WhereToleranceKm")
                        .HasColumnType("REAL")
                        .HasColumnName("where_tolerance_km");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("HuntId", "Position")
                        .IsUnique();

                    b.ToTable("hunt_step", (string)null);
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Event", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Hunts.Hunt", "Hunt")
                        .WithMany()
                        .HasForeignKey("HuntId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Hunt");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.EventStep", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Events.Event", "Event")
                        .WithMany("Steps")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Event");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Player", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Events.Event", "Event")
                        .WithMany("Players")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("WorldTreasureHunt.Domain.Events.Team", "Team")
                        .WithMany("Players")
                        .HasForeignKey("TeamId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Event");

                    b.Navigation("Team");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Team", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Events.Event", "Event")
                        .WithMany("Teams")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Event");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.TeamStepResult", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Events.Team", "Team")
                        .WithMany("Results")
                        .HasForeignKey("TeamId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("WorldTreasureHunt.Domain.Events.Player", "WhatSolvedBy")
                        .WithMany()
                        .HasForeignKey("WhatSolvedById")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("WorldTreasureHunt.Domain.Events.Player", "WhereSolvedBy")
                        .WithMany()
                        .HasForeignKey("WhereSolvedById")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Team");

                    b.Navigation("WhatSolvedBy");

                    b.Navigation("WhereSolvedBy");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Hunts.HuntStep", b =>
                {
                    b.HasOne("WorldTreasureHunt.Domain.Hunts.Hunt", "Hunt")
                        .WithMany("Steps")
                        .HasForeignKey("HuntId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Hunt");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Event", b =>
                {
                    b.Navigation("Players");

                    b.Navigation("Steps");

                    b.Navigation("Teams");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Events.Team", b =>
                {
                    b.Navigation("Players");

                    b.Navigation("Results");
                });

            modelBuilder.Entity("WorldTreasureHunt.Domain.Hunts.Hunt", b =>
                {
                    b.Navigation("Steps");
                });
#pragma warning restore 612, 618
        }
    }
}
