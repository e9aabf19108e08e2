/*
 * Maps recurring contracts to ContratosRecorrentes, linking each one to an Empresa, a Tomador and
 * a ServicoFavorito with different delete rules.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class ContratoRecorrenteConfiguration : IEntityTypeConfiguration<ContratoRecorrente>
{
    public void Configure(EntityTypeBuilder<ContratoRecorrente> b)
    {
        b.ToTable("ContratosRecorrentes");
        b.HasKey(x => x.Id);
        b.Property(x => x.Discriminacao).HasMaxLength(2000);
        b.Property(x => x.Observacao).HasMaxLength(300);
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        // Restrict means a Tomador or ServicoFavorito that a contract still references cannot be
        // deleted, while deleting the Empresa removes its contracts.
        b.HasOne<Tomador>().WithMany().HasForeignKey(x => x.TomadorId).OnDelete(DeleteBehavior.Restrict);
        b.HasOne<ServicoFavorito>().WithMany().HasForeignKey(x => x.ServicoFavoritoId).OnDelete(DeleteBehavior.Restrict);
        // EmpresaId comes before Ativo in this index, so it serves lookups of one company's active
        // or inactive contracts.
        b.HasIndex(x => new { x.EmpresaId, x.Ativo });
    }
}
