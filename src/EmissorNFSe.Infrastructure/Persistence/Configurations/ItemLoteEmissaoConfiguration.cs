/*
 * Maps ItemLoteEmissao entries to the LoteEmissao table, requiring ChaveIdempotencia and
 * TomadorNome and tying each item to an Empresa.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class ItemLoteEmissaoConfiguration : IEntityTypeConfiguration<ItemLoteEmissao>
{
    public void Configure(EntityTypeBuilder<ItemLoteEmissao> b)
    {
        b.ToTable("LoteEmissao");
        b.HasKey(x => x.Id);
        b.Property(x => x.ChaveIdempotencia).HasMaxLength(200).IsRequired();
        b.Property(x => x.Lote).HasMaxLength(60);
        b.Property(x => x.TomadorNome).HasMaxLength(300).IsRequired();
        b.Property(x => x.Discriminacao).HasMaxLength(2000);
        b.Property(x => x.UltimoErro).HasMaxLength(2000);
        b.Property(x => x.NumeroNFSe).HasMaxLength(15);
        // Items are deleted together with their Empresa.
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        // Unlike the accounting queue, this key is unique only within one Empresa: two companies
        // may use the same ChaveIdempotencia, but a repeat within one company fails on save.
        b.HasIndex(x => new { x.EmpresaId, x.ChaveIdempotencia }).IsUnique();
        // Status comes first in this index, so queries that filter by Status alone can still use
        // it.
        b.HasIndex(x => new { x.Status, x.EmpresaId });
    }
}
