/*
 * Copies the values parsed from an NFS-e XML onto a note entity, overwriting most fields, but
 * keeping the stored layout version and environment when the XML lacks them.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.FiscalEngine.Xml;

namespace EmissorNFSe.Infrastructure.Adn;

/// <summary>Copia os campos lidos do XML da nota para a entidade (usado em emitidas e recebidas).</summary>
internal static class NotaFiscalPreenchimento
{
    public static void Preencher(NotaFiscalBase n, NfseLida l, DateOnly competencia)
    {
        n.ChaveAcesso = l.ChaveAcesso;
        n.NumeroNFSe = l.NumeroNFSe;
        n.VersaoLayout = l.VersaoLayout ?? n.VersaoLayout;
        n.Ambiente = l.Ambiente ?? n.Ambiente;
        n.DataEmissaoUtc = l.DataEmissaoUtc;
        // The competence is normalized to the first day of its month, so day 17 of a month is
        // stored as day 1 of that month.
        n.Competencia = new DateOnly(competencia.Year, competencia.Month, 1);

        // The emitter takes precedence over the provider. With neither present, the document is
        // empty and the name falls back to the document.
        var prestador = l.Emitente ?? l.Prestador;
        n.PrestadorDocumento = prestador?.Documento ?? string.Empty;
        n.PrestadorNome = prestador?.Nome ?? prestador?.Documento ?? string.Empty;
        n.TomadorDocumento = l.Tomador?.Documento;
        n.TomadorNome = l.Tomador?.Nome;
        n.IntermediarioDocumento = l.Intermediario?.Documento;
        n.IntermediarioNome = l.Intermediario?.Nome;

        n.CodigoTributacaoNacional = l.CodigoTributacaoNacional;
        n.CodigoMunicipioIncidencia = l.CodigoMunicipioIncidencia;
        // Descriptions longer than 2000 characters are cut to their first 2000.
        n.DescricaoServico = l.DescricaoServico is { Length: > 2000 } d ? d[..2000] : l.DescricaoServico;

        n.ValorServico = l.ValorServico;
        n.ValorDescontos = l.ValorDescontoIncondicionado;
        // Without a net value in the XML, it is derived: a service of 1000 with a discount of 50
        // gives 950.
        n.ValorLiquido = l.ValorLiquido ?? (l.ValorServico - l.ValorDescontoIncondicionado);
        n.ValorIss = l.ValorIss ?? 0m;
        n.AliquotaIss = l.AliquotaIss;
        n.IssRetido = l.IssRetido;
        n.ValorIssRetido = l.ValorIssRetido;
        n.ValorIrrfRetido = l.ValorIrrfRetido;
        n.ValorPisRetido = l.ValorPisRetido;
        n.ValorCofinsRetido = l.ValorCofinsRetido;
        n.ValorCsllRetido = l.ValorCsllRetido;
        n.ValorInssRetido = l.ValorInssRetido;

        n.ValorIbs = l.ValorIbs;
        n.ValorCbs = l.ValorCbs;
        n.CstIbsCbs = l.Regra?.IbsCbs?.Cst;
        n.ClassificacaoTributariaIbsCbs = l.Regra?.IbsCbs?.ClassificacaoTributaria;

        // On issued notes, the DPS fields are filled only where they are still null, so existing
        // values are never replaced.
        if (n is NotaEmitida emitida)
        {
            emitida.IdDps ??= l.IdDps;
            emitida.SerieDps ??= l.Serie;
            emitida.NumeroDps ??= l.NumeroDps;
            emitida.ProcessoEmissao ??= l.ProcessoEmissao;
        }
    }
}
