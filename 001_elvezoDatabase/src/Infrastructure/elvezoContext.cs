/*
 * Maps each entity of the sound library to its SQLite table, with FTSSound as a keyless, read-only
 * shape over v_sound. OnConfiguring adds only logging, so the provider and connection come from
 * the DbContextOptions passed to the second constructor. The parameterless constructor supplies no
 * options.
 */
using elvezo.Database.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace elvezo.Database.Infrastructure
{
    public class elvezoContext : DbContext
    {
        public elvezoContext()
        {
        }

        public elvezoContext(DbContextOptions<elvezoContext> options)
            : base(options)
        {
        }

        public virtual DbSet<Sound> Sound { get; set; }
        public virtual DbSet<FTSSound> FTSSound { get; set; }
        public virtual DbSet<Import> Imports { get; set; }
        public virtual DbSet<CloudPack> CloudPacks { get; set; }
        public virtual DbSet<Domain.Entities.Group> Groups { get; set; }
        public virtual DbSet<CloudPackSound> CloudPackSound { get; set; }
        public virtual DbSet<ImportSound> ImportSounds { get; set; }
        public virtual DbSet<GroupSound> GroupSounds { get; set; }

        /// <summary>
        /// Static, so all instances share one logger factory; it writes Debug and higher to the
        /// console.
        /// </summary>
        private static readonly ILoggerFactory ConsoleLoggerFactory =
            LoggerFactory.Create(x => x.AddConsole().AddFilter(y => y >= LogLevel.Debug));

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Because sensitive data logging is on, SQL parameter values appear in the console log
            // next to the commands.
            optionsBuilder.UseLoggerFactory(ConsoleLoggerFactory)
            .EnableSensitiveDataLogging()
            .EnableDetailedErrors();
            base.OnConfiguring(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<Sound>(entity =>
            {
                entity.ToTable("sound");
            });

            modelBuilder.Entity<FTSSound>(entity =>
            {
                // Keyless entities are never change-tracked and cannot be saved through
                // SaveChanges; ToView(null) keeps v_sound mapped as a table rather than a view.
                entity.ToTable("v_sound").HasNoKey().ToView(null);
            });

            modelBuilder.Entity<Import>(entity =>
            {
                entity.ToTable("imports");
            });

            modelBuilder.Entity<CloudPack>(entity =>
            {
                entity.ToTable("cloudpacks");
            });

            modelBuilder.Entity<Domain.Entities.Group>(entity =>
            {
                entity.ToTable("groups");
            });

            modelBuilder.Entity<CloudPackSound>(entity =>
            {
                entity.ToTable("cloudpacks_sound");
            });

            modelBuilder.Entity<ImportSound>(entity =>
            {
                entity.ToTable("imports_sound");
            });

            modelBuilder.Entity<GroupSound>(entity =>
            {
                entity.ToTable("groups_sound");
            });
        }
    }
}
