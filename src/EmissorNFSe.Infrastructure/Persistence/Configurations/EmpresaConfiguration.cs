/*
 * Maps Empresa to the Empresas table, keeps its address in the same table through EnderecoMapping,
 * and links five child collections by EmpresaId so deleting a company also deletes its children.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class EmpresaConfiguration : IEntityTypeConfiguration<Empresa>
{
    public void Configure(EntityTypeBuilder<Empresa> b)
    {
        b.ToTable("Empresas");
        b.HasKey(x => x.Id);

        b.Property(x => x.Documento).HasMaxLength(14).IsRequired();
        // A Documento can belong to one company only; saving a second company with it fails at
        // SaveChanges.
        b.HasIndex(x => x.Documento).IsUnique();
        b.Property(x => x.InscricaoMunicipal).HasMaxLength(20);
        b.Property(x => x.RazaoSocial).HasMaxLength(300).IsRequired();
        b.Property(x => x.NomeFantasia).HasMaxLength(150);
        b.Property(x => x.Telefone).HasMaxLength(20);
        b.Property(x => x.Email).HasMaxLength(254);
        b.Property(x => x.CodigoMunicipioEmissor).HasMaxLength(7).IsRequired();

        // Owned, so the End* columns sit in the Empresas row; the required navigation means every
        // Empresa must carry an Endereco.
        b.OwnsOne(x => x.Endereco, e => EnderecoMapping.Mapear(e)).Navigation(x => x.Endereco).IsRequired();

        // Enquadramento and DocumentoFederal get no columns, so whatever they hold is not
        // persisted.
        b.Ignore(x => x.Enquadramento);
        b.Ignore(x => x.DocumentoFederal);

        // WithOne() with no lambda gives the child types no navigation back to Empresa; they reach
        // it only through EmpresaId.
        b.HasMany(x => x.Certificados).WithOne().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.Series).WithOne().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.ServicosFavoritos).WithOne().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.Tomadores).WithOne().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        b.HasMany(x => x.ControlesNsu).WithOne().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
    }
}
