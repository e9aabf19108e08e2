/*
 * Maps ServicoFavorito to the ServicosFavoritos table, where a per-company hash keeps duplicate
 * favorites out.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class ServicoFavoritoConfiguration : IEntityTypeConfiguration<ServicoFavorito>
{
    public void Configure(EntityTypeBuilder<ServicoFavorito> b)
    {
        b.ToTable("ServicosFavoritos");
        b.HasKey(x => x.Id);

        b.Property(x => x.Apelido).HasMaxLength(80).IsRequired();
        b.Property(x => x.CodigoTributacaoNacional).HasMaxLength(6).IsRequired();
        b.Property(x => x.CodigoTributacaoMunicipal).HasMaxLength(3);
        b.Property(x => x.CodigoNbs).HasMaxLength(9);
        b.Property(x => x.CodigoLocalPrestacao).HasMaxLength(7);
        b.Property(x => x.DescricaoModelo).HasMaxLength(2000).IsRequired();
        // No length limit, so the JSON lands in the provider's unbounded text type.
        b.Property(x => x.RegraTributariaJson).IsRequired();
        b.Property(x => x.HashDeduplicacao).HasMaxLength(64).IsRequired();

        // Two favorites of one company with equal HashDeduplicacao are rejected at SaveChanges;
        // since the column is required, the hash must be set before saving.
        b.HasIndex(x => new { x.EmpresaId, x.HashDeduplicacao }).IsUnique();
    }
}
