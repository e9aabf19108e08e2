/*
 * Holds the fiscal fields shared by issued and received NFS-e: parties, service codes, amounts,
 * ISS and federal withholdings, IBS/CBS values and stored XML/PDF paths, all scoped to one
 * company. Three computed properties derive the total withheld, whether any withholding applies
 * and whether the note can still be booked.
 */
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Estado fiscal comum a uma NFS-e emitida ou arbitrada. Não carrega estado de
/// processo: assinatura, transmissão e auditoria ficam nas bordas.
/// <see cref="ChaveAcesso"/> é a identidade
/// verdadeira e imutável da nota.
/// </summary>
public abstract class NotaFiscalBase : EntidadeDaEmpresa
{
    public string? ChaveAcesso { get; set; }
    public string? NumeroNFSe { get; set; }
    public OrigemDocumento Origem { get; set; }
    /// <summary>
    /// Defaults to Autorizada; EventoFiscal.EfeitoSobreSituacao gives the value an event leads to.
    /// </summary>
    public SituacaoNFSe Situacao { get; set; } = SituacaoNFSe.Autorizada;
    public AmbienteFiscal Ambiente { get; set; }
    public DateTime? DataEmissaoUtc { get; set; }
    public DateOnly Competencia { get; set; }
    /// <summary>
    /// Layout version used when nothing sets it.
    /// </summary>
    public string VersaoLayout { get; set; } = "1.01";

    public string PrestadorDocumento { get; set; } = string.Empty;
    public string PrestadorNome { get; set; } = string.Empty;
    public string? TomadorDocumento { get; set; }
    public string? TomadorNome { get; set; }

    public string? IntermediarioDocumento { get; set; }
    public string? IntermediarioNome { get; set; }

    public string? CodigoTributacaoNacional { get; set; }
    public string? CodigoMunicipioIncidencia { get; set; }
    public string? DescricaoServico { get; set; }
    public decimal ValorServico { get; set; }
    public decimal ValorDeducoes { get; set; }
    public decimal ValorDescontos { get; set; }
    /// <summary>
    /// Stored as given; nothing here derives it from ValorServico, deductions or discounts.
    /// </summary>
    public decimal ValorLiquido { get; set; }

    public decimal ValorIss { get; set; }
    public decimal? AliquotaIss { get; set; }
    /// <summary>
    /// Kept apart from ValorIssRetido, so PossuiRetencao counts ISS withholding even when its
    /// amount is zero.
    /// </summary>
    public bool IssRetido { get; set; }
    public decimal ValorIssRetido { get; set; }
    public decimal ValorIrrfRetido { get; set; }
    public decimal ValorPisRetido { get; set; }
    public decimal ValorCofinsRetido { get; set; }
    public decimal ValorCsllRetido { get; set; }
    public decimal ValorInssRetido { get; set; }

    /// <summary>
    /// Nullable, unlike the other amounts, so an absent IBS/CBS value stays distinct from zero.
    /// </summary>
    public decimal? ValorIbs { get; set; }
    public decimal? ValorCbs { get; set; }
    public string? CstIbsCbs { get; set; }
    public string? ClassificacaoTributariaIbsCbs { get; set; }

    public string? CaminhoXml { get; set; }
    public string? CaminhoPdf { get; set; }
    public string? HashXmlSha256 { get; set; }
    public DateTime? EventosVerificadosEmUtc { get; set; }
    public DateTime? EnviadoEscritorioEmUtc { get; set; }

    /// <summary>
    /// Sums only the six withheld amounts; ValorIss, IBS and CBS are left out. Example: IRRF 15.00
    /// plus PIS 6.50 gives 21.50.
    /// </summary>
    public decimal TotalRetido =>
        ValorIssRetido + ValorIrrfRetido + ValorPisRetido + ValorCofinsRetido + ValorCsllRetido + ValorInssRetido;

    public bool PossuiRetencao => IssRetido || TotalRetido > 0;

    /// <summary>
    /// Only Autorizada and CancelamentoEmAnalise qualify; Cancelada, Substituida, Bloqueada and
    /// every other situation are not bookable.
    /// </summary>
    public bool Escrituravel => Situacao is SituacaoNFSe.Autorizada or SituacaoNFSe.CancelamentoEmAnalise;
}
