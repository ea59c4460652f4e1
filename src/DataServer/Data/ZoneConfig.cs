/*
 * Maps Zone to the zones table with a generated id, a required name of at most 64 characters that
 * must be unique, and database-set timestamps.
 */
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DataServer.Data;

public sealed class ZoneConfig : IEntityTypeConfiguration<Zone>
{
    public void Configure(EntityTypeBuilder<Zone> e)
    {
        e.ToTable("zones");
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedOnAdd();

        e.Property(x => x.Name).HasMaxLength(64).IsRequired();
        e.HasIndex(x => x.Name).IsUnique();

        e.Property(x => x.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP(6)");
        // This value is store-generated on insert and update, so EF reads it back after each save.
        e.Property(x => x.UpdatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP(6)")
            .ValueGeneratedOnAddOrUpdate();
    }
}
