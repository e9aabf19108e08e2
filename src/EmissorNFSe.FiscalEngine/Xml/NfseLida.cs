using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.FiscalEngine.Xml;

/// <summary>
/// DTO de aquisição: representa, já desacoplado do OpenAC, os campos relevantes de um
/// XML de NFS-e Nacional (DPS, NFSe, evento de cancelamento ou substituição) lido por
/// <see cref="NfseXmlReader.Ler"/>.
/// </summary>
public sealed record NfseLida
{
    /// <summary>
    /// Being required, every object initializer must set Tipo or the code does not compile.
    /// </summary>
    public required TipoDocumentoXml Tipo { get; init; }

    /// <summary>Versão do layout do schema, quando presente (atributo "versao").</summary>
    public string? VersaoLayout { get; init; }

    /// <summary>True quando a leitura veio pela própria biblioteca OpenAC.Net.NFSe.Nacional.</summary>
    public bool LidaPelaBibliotecaFiscal { get; init; }

    /// <summary>Chave de acesso (Id da <c>infNFSe</c>), 50 dígitos, sem o prefixo "NFS".</summary>
    public string? ChaveAcesso { get; init; }

    /// <summary>Número oficial da NFS-e, extraído da chave de acesso (nNFSe).</summary>
    public string? NumeroNFSe { get; init; }

    /// <summary>Identificador de referência da DPS (atributo "Id" do infDPS).</summary>
    public string? IdDps { get; init; }

    public string? Serie { get; init; }
    public long? NumeroDps { get; init; }

    public ProcessoEmissao? ProcessoEmissao { get; init; }
    public AmbienteFiscal? Ambiente { get; init; }

    /// <summary>Data/hora de emissão. O schema não declara fuso; <see cref="Competencia"/> traz a data civil.</summary>
    public DateTime? DataEmissaoUtc { get; init; }

    /// <summary>
    /// Carries the civil date, since DataEmissaoUtc holds no declared time zone.
    /// </summary>
    public DateOnly? Competencia { get; init; }

    public string? CodigoMunicipioEmissor { get; init; }
    public string? CodigoMunicipioIncidencia { get; init; }

    public PessoaLida? Emitente { get; init; }
    public PessoaLida? Prestador { get; init; }
    public PessoaLida? Tomador { get; init; }
    public PessoaLida? Intermediario { get; init; }

    public OpcaoSimplesNacional? OpcaoSimplesNacional { get; init; }
    public RegimeApuracaoSimples? RegimeApuracaoSimples { get; init; }
    public RegimeEspecialTributacao? RegimeEspecial { get; init; }

    /// <summary>cTribNac — código nacional de tributação do serviço (6 dígitos).</summary>
    public string? CodigoTributacaoNacional { get; init; }

    /// <summary>cTribMun — código municipal alternativo do serviço.</summary>
    public string? CodigoTributacaoMunicipal { get; init; }

    public string? CodigoNbs { get; init; }
    public string? CodigoLocalPrestacao { get; init; }
    public string? DescricaoServico { get; init; }

    /// <summary>
    /// Also non-nullable: an unset service value or discount reads as 0.
    /// </summary>
    public decimal ValorServico { get; init; }
    public decimal ValorDescontoIncondicionado { get; init; }

    /// <summary>vLiq — valor líquido informado, quando o XML o traz.</summary>
    public decimal? ValorLiquido { get; init; }

    /// <summary>vISSQN — apenas quando vier destacado no XML.</summary>
    public decimal? ValorIss { get; init; }

    /// <summary>pAliqAplic / pAliq — apenas quando vier destacado no XML.</summary>
    public decimal? AliquotaIss { get; init; }

    /// <summary>
    /// These withholding amounts are non-nullable, so an unset value reads as 0 and cannot be told
    /// apart from an explicit zero, unlike ValorIss and AliquotaIss.
    /// </summary>
    public bool IssRetido { get; init; }
    public decimal ValorIssRetido { get; init; }
    public decimal ValorIrrfRetido { get; init; }
    public decimal ValorPisRetido { get; init; }
    public decimal ValorCofinsRetido { get; init; }
    public decimal ValorCsllRetido { get; init; }
    public decimal ValorInssRetido { get; init; }

    /// <summary>Indica se o XML trazia o grupo IBSCBS.</summary>
    public bool PossuiIbsCbs { get; init; }

    /// <summary>
    /// Nullable and independent of PossuiIbsCbs, so check both before treating a missing value as
    /// zero.
    /// </summary>
    public decimal? ValorIbs { get; init; }
    public decimal? ValorCbs { get; init; }

    /// <summary>Regra tributária associada ao documento, quando houver.</summary>
    public RegraTributaria? Regra { get; init; }

    public TipoEventoFiscal? TipoEvento { get; init; }
    public int? NumeroSequencialEvento { get; init; }
    public string? MotivoEvento { get; init; }

    /// <summary>
    /// Falls back to Prestador only when Emitente is null. If Emitente exists but its Documento is
    /// null or fails DocumentoFederal.TryParse, the result is null and Prestador is not consulted.
    /// </summary>
    public DocumentoFederal? DocumentoEmitente =>
        (Emitente ?? Prestador)?.Documento is { } doc && DocumentoFederal.TryParse(doc, out var parsed) ? parsed : null;
}
