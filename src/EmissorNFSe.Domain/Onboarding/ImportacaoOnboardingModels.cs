/*
 * Immutable records that describe an onboarding import: the options that limit the scan, progress
 * counts, the outcome for each analysed XML file, alerts with severity and code, and the company
 * data proposed from those files.
 */
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Onboarding;

public sealed record OnboardingOpcoes
{
    public bool IncluirSubpastas { get; init; } = true;
    public bool ImportarTomadores { get; init; } = true;
    public int MaximoArquivos { get; init; } = 20000;
    /// <summary>
    /// The L suffix makes the product a long: 5 × 1024 × 1024 = 5,242,880 bytes by default.
    /// </summary>
    public long TamanhoMaximoArquivoBytes { get; init; } = 5L * 1024 * 1024;
}

public sealed record OnboardingProgresso(int Processados, int Total, string? ArquivoAtual);

public sealed record ArquivoAnalisado(
    string Caminho,
    TipoDocumentoXml Tipo,
    string? VersaoLayout,
    StatusArquivoOnboarding Status,
    string? ChaveOuIdDps,
    string? Detalhe);

public sealed record OnboardingAlerta(
    SeveridadeAlerta Severidade,
    CodigoAlertaOnboarding Codigo,
    string Mensagem);

public sealed record EmpresaProposta
{
    public required DocumentoFederal Documento { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public required string RazaoSocial { get; init; }
    public string? NomeFantasia { get; init; }
    /// <summary>
    /// Required yet nullable: an initializer must assign it, but it may be set to null.
    /// </summary>
    public required Endereco? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
    public required string CodigoMunicipioEmissor { get; init; }
    public OpcaoSimplesNacional OpcaoSimplesNacional { get; init; }
    public RegimeApuracaoSimples? RegimeApuracaoSimples { get; init; }
    public RegimeEspecialTributacao RegimeEspecial { get; init; }
    public AmbienteFiscal AmbienteDetectado { get; init; }
    public Guid? EmpresaExistenteId { get; init; }
}
