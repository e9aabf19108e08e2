/*
 * Maps ConfiguracaoInstalacao to its own table, keyed on Id and with IdentificadorMaquina capped
 * at 100 characters; this mapping declares no relationships or indexes.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class ConfiguracaoInstalacaoConfiguration : IEntityTypeConfiguration<ConfiguracaoInstalacao>
{
    public void Configure(EntityTypeBuilder<ConfiguracaoInstalacao> b)
    {
        b.ToTable("ConfiguracaoInstalacao");
        b.HasKey(x => x.Id);
        b.Property(x => x.IdentificadorMaquina).HasMaxLength(100);
    }
}
