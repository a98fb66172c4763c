/*
 * Defines the single EF Core model for the app's Sqlite store, exposing a set per entity and
 * configuring keys, indexes and cascades in OnModelCreating. The stores open short-lived instances
 * of this context through the registered factory. Most Id-keyed entities also carry a unique
 * composite index on their natural identifiers, which lets the stores find-or-insert by those
 * fields. Cache entries and settings are keyed directly by their string Key.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Models;

namespace Sordle.Data;

/// <summary>
/// Single Sqlite database for the app: the offline response cache, the mirrored chapter catalogue,
/// the saved lists, reading progress, settings, downloads and source links. One file on device.
/// </summary>
public sealed class SordleDbContext : DbContext
{
    public SordleDbContext(DbContextOptions<SordleDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access rather than holding a field.
    /// </summary>
    public DbSet<CacheEntry> CacheEntries => Set<CacheEntry>();
    public DbSet<CachedSeries> CachedSeries => Set<CachedSeries>();
    public DbSet<CachedChapter> CachedChapters => Set<CachedChapter>();
    public DbSet<UserList> UserLists => Set<UserList>();
    public DbSet<UserListEntry> UserListEntries => Set<UserListEntry>();
    public DbSet<TitleProgress> TitleProgress => Set<TitleProgress>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<DownloadedChapter> DownloadedChapters => Set<DownloadedChapter>();
    public DbSet<SourceLink> SourceLinks => Set<SourceLink>();
    public DbSet<SourceChapter> SourceChapters => Set<SourceChapter>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CacheEntry>(e =>
        {
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(400);
        });

        modelBuilder.Entity<CachedSeries>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.Source, x.SourceId }).IsUnique();
            // Deleting a cached series removes its chapters as well. WithOne() with no navigation
            // gives a chapter only the foreign key, not a reference back to its series.
            e.HasMany(x => x.Chapters)
                .WithOne()
                .HasForeignKey(c => c.CachedSeriesId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CachedChapter>(e =>
        {
            e.HasKey(x => x.Id);
            // A given source chapter id can appear only once per series.
            e.HasIndex(x => new { x.CachedSeriesId, x.SourceChapterId }).IsUnique();
        });

        modelBuilder.Entity<UserList>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).HasMaxLength(120);
            e.HasMany(x => x.Entries)
                .WithOne()
                .HasForeignKey(x => x.UserListId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UserListEntry>(e =>
        {
            e.HasKey(x => x.Id);
            // The unique index stops a title from being added twice to one list. The second,
            // non-unique index serves lookups of a title across all lists.
            e.HasIndex(x => new { x.UserListId, x.Source, x.SourceId }).IsUnique();
            e.HasIndex(x => new { x.Source, x.SourceId });
        });

        modelBuilder.Entity<TitleProgress>(e =>
        {
            e.HasKey(x => x.Id);
            // Enforces the one-row-per-title rule that ProgressStore's find-or-insert relies on;
            // the database rejects a second row for the same pair.
            e.HasIndex(x => new { x.Source, x.SourceId }).IsUnique();
        });

        modelBuilder.Entity<AppSetting>(e =>
        {
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(200);
        });

        modelBuilder.Entity<DownloadedChapter>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.MangaId, x.SourceKey, x.SourceChapterId }).IsUnique();
        });

        modelBuilder.Entity<SourceLink>(e =>
        {
            e.HasKey(x => x.Id);
            // One link per title and source key, which SourceLinkStore.UpsertAsync finds by the
            // same pair.
            e.HasIndex(x => new { x.MangaDexId, x.SourceKey }).IsUnique();
        });

        modelBuilder.Entity<SourceChapter>(e =>
        {
            e.HasKey(x => x.Id);
            // Pairs with the dedupe in SourceChapterStore.ReplaceAsync; a repeated chapter id
            // within one title and source would otherwise make the save fail.
            e.HasIndex(x => new { x.MangaDexId, x.SourceKey, x.SourceChapterId }).IsUnique();
        });
    }
}
