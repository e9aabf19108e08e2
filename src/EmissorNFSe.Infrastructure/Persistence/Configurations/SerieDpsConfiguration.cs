/*
 * Maps SerieDps to the SeriesDps table, with a series code of at most five characters.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class SerieDpsConfiguration : IEntityTypeConfiguration<SerieDps>
{
    public void Configure(EntityTypeBuilder<SerieDps> b)
    {
        b.ToTable("SeriesDps");
        b.HasKey(x => x.Id);

        b.Property(x => x.Serie).HasMaxLength(5).IsRequired();
        b.Property(x => x.Observacao).HasMaxLength(300);

        // A company cannot register the same series code twice, though other companies may reuse
        // it.
        b.HasIndex(x => new { x.EmpresaId, x.Serie }).IsUnique();
    }
}
