/*
 * Maps Session to the sessions table with bounded string lengths, a unique token-hash index, an
 * account index and a cascading link to Account.
 */
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DataServer.Data;

public sealed class SessionConfig : IEntityTypeConfiguration<Session>
{
    public void Configure(EntityTypeBuilder<Session> e)
    {
        e.ToTable("sessions");
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedOnAdd();

        e.Property(x => x.TokenHash).HasMaxLength(128).IsRequired();
        e.Property(x => x.CreatedIp).HasMaxLength(64);
        e.Property(x => x.UserAgent).HasMaxLength(256);

        // If CreatedAt is left at its default DateTime value, EF omits it and the database fills
        // in the current time.
        e.Property(x => x.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP(6)");

        e.Property<DateTime?>("RevokedAt");

        e.HasIndex(x => x.AccountId);
        e.HasIndex(x => x.TokenHash).IsUnique();

        e.HasOne(x => x.Account)
            .WithMany(a => a.Sessions)
            .HasForeignKey(x => x.AccountId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
