/*
 * Maps Tomador to the Tomadores table, with an optional embedded address and indexes scoped to
 * each company.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class TomadorConfiguration : IEntityTypeConfiguration<Tomador>
{
    public void Configure(EntityTypeBuilder<Tomador> b)
    {
        b.ToTable("Tomadores");
        b.HasKey(x => x.Id);

        // Optional and up to 40 characters, wider than Empresa's Documento.
        b.Property(x => x.Documento).HasMaxLength(40);
        b.Property(x => x.Nome).HasMaxLength(300).IsRequired();
        b.Property(x => x.InscricaoMunicipal).HasMaxLength(20);
        b.Property(x => x.CodigoPais).HasMaxLength(2);
        b.Property(x => x.Email).HasMaxLength(254);
        b.Property(x => x.Telefone).HasMaxLength(20);
        b.Property(x => x.WhatsApp).HasMaxLength(20);

        // Not marked required here, so a Tomador may be saved without an Endereco.
        b.OwnsOne(x => x.Endereco, e => EnderecoMapping.Mapear(e));

        b.HasIndex(x => new { x.EmpresaId, x.Documento }).IsUnique();
        // Non-unique, so several tomadores of one company may share a name.
        b.HasIndex(x => new { x.EmpresaId, x.Nome });
    }
}
