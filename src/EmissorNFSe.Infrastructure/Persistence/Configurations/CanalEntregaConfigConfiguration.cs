/*
 * Maps CanalEntregaConfig rows to the CanaisEntrega table; each row belongs to an Empresa and is
 * deleted along with it.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class CanalEntregaConfigConfiguration : IEntityTypeConfiguration<CanalEntregaConfig>
{
    public void Configure(EntityTypeBuilder<CanalEntregaConfig> b)
    {
        b.ToTable("CanaisEntrega");
        b.HasKey(x => x.Id);
        b.Property(x => x.ConfiguracaoJson).IsRequired();
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        // At most one row per Canal for each Empresa, so saving a second row for the same pair
        // fails.
        b.HasIndex(x => new { x.EmpresaId, x.Canal }).IsUnique();
    }
}
