/*
 * Maps issued invoices, received invoices and fiscal events to their own EF Core tables. The
 * generic helper holds the mapping shared by both invoice types: key, column lengths,
 * in-memory-only properties, the company foreign key and common indexes. Each invoice
 * configuration names its table, runs the helper, then adds its own columns and indexes. All three
 * tables lose their rows when the owning Empresa is deleted.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal static class NotaFiscalMapping
{
    /// <summary>
    /// Generic over NotaFiscalBase so the two invoice tables share identical limits and indexes;
    /// changing a length here changes both tables.
    /// </summary>
    public static void MapearComuns<T>(EntityTypeBuilder<T> b) where T : NotaFiscalBase
    {
        b.HasKey(x => x.Id);
        b.Property(x => x.ChaveAcesso).HasMaxLength(50);
        b.Property(x => x.NumeroNFSe).HasMaxLength(15);
        b.Property(x => x.VersaoLayout).HasMaxLength(5).IsRequired();

        b.Property(x => x.PrestadorDocumento).HasMaxLength(14).IsRequired();
        b.Property(x => x.PrestadorNome).HasMaxLength(300).IsRequired();
        b.Property(x => x.TomadorDocumento).HasMaxLength(40);
        b.Property(x => x.TomadorNome).HasMaxLength(300);
        b.Property(x => x.IntermediarioDocumento).HasMaxLength(40);
        b.Property(x => x.IntermediarioNome).HasMaxLength(300);

        b.Property(x => x.CodigoTributacaoNacional).HasMaxLength(6);
        b.Property(x => x.CodigoMunicipioIncidencia).HasMaxLength(7);
        b.Property(x => x.DescricaoServico).HasMaxLength(2000);
        b.Property(x => x.CstIbsCbs).HasMaxLength(3);
        b.Property(x => x.ClassificacaoTributariaIbsCbs).HasMaxLength(6);

        b.Property(x => x.CaminhoXml).HasMaxLength(400);
        b.Property(x => x.CaminhoPdf).HasMaxLength(400);
        b.Property(x => x.HashXmlSha256).HasMaxLength(64);

        // calculados em memória, nunca persistidos
        b.Ignore(x => x.TotalRetido);
        b.Ignore(x => x.PossuiRetencao);
        b.Ignore(x => x.Escrituravel);

        // No navigation property on either side, so the link exists only through EmpresaId;
        // cascade means deleting a company deletes its invoices.
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);

        // One access key per company, while different companies may store the same key.
        b.HasIndex(x => new { x.EmpresaId, x.ChaveAcesso }).IsUnique();
        // Separate single-column index for lookups by access key alone, across companies.
        b.HasIndex(x => x.ChaveAcesso);
        // Backs queries that filter a company's invoices by period and then status.
        b.HasIndex(x => new { x.EmpresaId, x.Competencia, x.Situacao });
        b.HasIndex(x => new { x.EmpresaId, x.EnviadoEscritorioEmUtc });
    }
}

internal sealed class NotaEmitidaConfiguration : IEntityTypeConfiguration<NotaEmitida>
{
    public void Configure(EntityTypeBuilder<NotaEmitida> b)
    {
        b.ToTable("NotasEmitidas");
        NotaFiscalMapping.MapearComuns(b);
        b.Property(x => x.IdDps).HasMaxLength(45);
        b.Property(x => x.SerieDps).HasMaxLength(5);
        b.Property(x => x.ChaveSubstituida).HasMaxLength(50);
        b.Property(x => x.UltimoCodigoRejeicao).HasMaxLength(10);
        b.Property(x => x.UltimaMensagemRejeicao).HasMaxLength(2000);
        b.Property(x => x.LoteId).HasMaxLength(40);
        // Unique across every company, unlike the access key, which is only unique per company.
        b.HasIndex(x => x.IdDps).IsUnique();
        b.HasIndex(x => new { x.EmpresaId, x.StatusTransmissao });
        b.HasIndex(x => new { x.EmpresaId, x.TomadorDocumento });
    }
}

internal sealed class NotaTomadaConfiguration : IEntityTypeConfiguration<NotaTomada>
{
    public void Configure(EntityTypeBuilder<NotaTomada> b)
    {
        b.ToTable("NotasTomadas");
        NotaFiscalMapping.MapearComuns(b);
        b.Property(x => x.Observacao).HasMaxLength(1000);
        b.HasIndex(x => new { x.EmpresaId, x.PrestadorDocumento });
        b.HasIndex(x => new { x.EmpresaId, x.Manifestacao });
        b.HasIndex(x => new { x.EmpresaId, x.Competencia, x.IssRetido });
    }
}

internal sealed class EventoFiscalConfiguration : IEntityTypeConfiguration<EventoFiscal>
{
    public void Configure(EntityTypeBuilder<EventoFiscal> b)
    {
        b.ToTable("EventosFiscais");
        b.HasKey(x => x.Id);
        b.Property(x => x.ChaveAcesso).HasMaxLength(50).IsRequired();
        b.Property(x => x.IdEvento).HasMaxLength(60);
        b.Property(x => x.Motivo).HasMaxLength(1000);
        b.Property(x => x.CaminhoXml).HasMaxLength(400);
        b.Property(x => x.HashXmlSha256).HasMaxLength(64);
        // Computed like the invoice totals, so it gets no column.
        b.Ignore(x => x.EfeitoSobreSituacao);
        b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        // A given event type for one access key is stored once per sequence number within a
        // company.
        b.HasIndex(x => new { x.EmpresaId, x.ChaveAcesso, x.Tipo, x.NumeroSequencial }).IsUnique();
    }
}
