/*
 * Maps queued accounting-sync items to the AccountingSyncQueue table, capping text column lengths
 * and tying each item to an Empresa.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class AccountingSyncQueueConfiguration : IEntityTypeConfiguration<AccountingSyncQueueItem>
{
    public void Configure(EntityTypeBuilder<AccountingSyncQueueItem> b)
    {
        b.ToTable("AccountingSyncQueue");
        b.HasKey(x => x.Id);
        b.Property(x => x.ChaveAcesso).HasMaxLength(50);
        b.Property(x => x.Arquivos).HasMaxLength(4000).IsRequired();
        b.Property(x => x.ChaveIdempotencia).HasMaxLength(200).IsRequired();
        b.Property(x => x.UltimoErro).HasMaxLength(2000);
        b.Property(x => x.ComprovanteEntrega).HasMaxLength(500);
        // Deleting an Empresa also deletes its queue items.
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        // The idempotency key is unique across the whole table, so inserting a second item with
        // the same key fails on save.
        b.HasIndex(x => x.ChaveIdempotencia).IsUnique();
        // Status comes first in this index, so queries that filter by Status and then by
        // ProximaTentativaUtc can use it.
        b.HasIndex(x => new { x.Status, x.ProximaTentativaUtc });
        b.HasIndex(x => new { x.EmpresaId, x.Status });
    }
}
