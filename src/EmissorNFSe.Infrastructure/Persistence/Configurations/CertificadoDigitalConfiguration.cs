/*
 * Maps CertificadoDigital to the Certificados table, bounding its text columns and indexing it by
 * owner plus thumbprint and by expiry date.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class CertificadoDigitalConfiguration : IEntityTypeConfiguration<CertificadoDigital>
{
    public void Configure(EntityTypeBuilder<CertificadoDigital> b)
    {
        b.ToTable("Certificados");
        b.HasKey(x => x.Id);

        b.Property(x => x.Thumbprint).HasMaxLength(64).IsRequired();
        b.Property(x => x.Titular).HasMaxLength(300).IsRequired();
        b.Property(x => x.DocumentoTitular).HasMaxLength(14);
        b.Property(x => x.Emissor).HasMaxLength(300);
        b.Property(x => x.NumeroSerie).HasMaxLength(64);

        // Only one row per thumbprint within a company, but the same thumbprint may appear under
        // different companies; a duplicate fails at SaveChanges.
        b.HasIndex(x => new { x.EmpresaId, x.Thumbprint }).IsUnique();
        // Non-unique, so many certificates may share a ValidoAteUtc value.
        b.HasIndex(x => x.ValidoAteUtc);
    }
}
