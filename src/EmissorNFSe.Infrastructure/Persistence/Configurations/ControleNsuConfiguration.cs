/*
 * Maps ControleNsu rows to the ControleNsu table, using Versao for optimistic concurrency.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class ControleNsuConfiguration : IEntityTypeConfiguration<ControleNsu>
{
    public void Configure(EntityTypeBuilder<ControleNsu> b)
    {
        b.ToTable("ControleNsu");
        b.HasKey(x => x.Id);
        b.Property(x => x.DocumentoConsultado).HasMaxLength(14).IsRequired();
        b.Property(x => x.UltimoErro).HasMaxLength(2000);
        // EF Core adds the original Versao to each update's WHERE clause, so a save after another
        // writer changed the row throws DbUpdateConcurrencyException.
        b.Property(x => x.Versao).IsConcurrencyToken();
        // Only one row may exist for each combination of EmpresaId, DocumentoConsultado and
        // Ambiente.
        b.HasIndex(x => new { x.EmpresaId, x.DocumentoConsultado, x.Ambiente }).IsUnique();
        b.HasIndex(x => x.ProximaConsultaPermitidaUtc);
    }
}
