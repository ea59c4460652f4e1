/*
 * Maps Account to the accounts table, which GameDbContext picks up by assembly scan: generated id,
 * unique username and email, fixed binary widths for password hash and salt, and database-filled
 * timestamps.
 */
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DataServer.Data;

public sealed class AccountConfig : IEntityTypeConfiguration<Account>
{
    public void Configure(EntityTypeBuilder<Account> e)
    {
        e.ToTable("accounts");
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedOnAdd();

        e.Property(x => x.Username).HasMaxLength(32).IsRequired();
        e.Property(x => x.Email).HasMaxLength(255);

        e.HasIndex(x => x.Username).IsUnique();
        e.HasIndex(x => x.Email).IsUnique();

        e.Property(x => x.PasswordHash).HasColumnType("varbinary(64)");
        e.Property(x => x.PasswordSalt).HasColumnType("varbinary(32)");

        // On insert, EF omits a Role equal to its type's default value, so the database default
        // Player applies.
        e.Property(x => x.Role).HasDefaultValue(AccountRole.Player);

        e.Property(x => x.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP(6)");
        e.Property(x => x.UpdatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP(6)")
            .ValueGeneratedOnAddOrUpdate();
    }
}
