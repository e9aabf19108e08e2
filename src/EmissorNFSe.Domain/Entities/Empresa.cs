using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Empresa gerenciada.
/// </summary>
public sealed class Empresa : Entidade
{
    public string Documento { get; set; } = string.Empty;
    public TipoDocumentoFederal TipoDocumento { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string RazaoSocial { get; set; } = string.Empty;
    public string? NomeFantasia { get; set; }
    public Endereco Endereco { get; set; } = new();
    public string? Telefone { get; set; }
    public string? Email { get; set; }
    public string CodigoMunicipioEmissor { get; set; } = string.Empty;
    public OpcaoSimplesNacional OpcaoSimplesNacional { get; set; } = OpcaoSimplesNacional.NaoOptante;
    public RegimeApuracaoSimples? RegimeApuracaoSimples { get; set; }
    public RegimeEspecialTributacao RegimeEspecial { get; set; }
    /// <summary>
    /// New companies start in Homologacao (produção restrita), not production.
    /// </summary>
    public AmbienteFiscal Ambiente { get; set; } = AmbienteFiscal.Homologacao;
    public bool Ativa { get; set; } = true;

    /// <summary>
    /// Only Mei and MeEpp are mapped. NaoOptante and any other option fall to RegimeNormal.
    /// </summary>
    public Enquadramento Enquadramento => OpcaoSimplesNacional switch
    {
        OpcaoSimplesNacional.Mei => Enquadramento.Mei,
        OpcaoSimplesNacional.MeEpp => Enquadramento.SimplesNacional,
        _ => Enquadramento.RegimeNormal,
    };

    /// <summary>Token protegido com DPAPI (usuário Windows atual, entropia fixa do app).</summary>
    public byte[]? TokenWebhookProtegido { get; set; }

    public List<CertificadoDigital> Certificados { get; set; } = new();
    public List<SerieDps> Series { get; set; } = new();
    public List<ServicoFavorito> ServicosFavoritos { get; set; } = new();
    public List<Tomador> Tomadores { get; set; } = new();
    public List<ControleNsu> ControlesNsu { get; set; } = new();

    /// <summary>
    /// Parsed again on every read, not cached.
    /// </summary>
    public DocumentoFederal DocumentoFederal => DocumentoFederal.Parse(Documento);

    /// <summary>
    /// Pasta da empresa dentro de um malote: <c>{CNPJ/CPF}_{nome da empresa}</c>. A parte de
    /// CNPJ/CPF garante unicidade mesmo que duas empresas tenham a mesma razão social.
    /// O nome da empresa entra saneado (caracteres inválidos do Windows trocados por '_')
    /// e limitado a 60 caracteres, para o caminho final não ultrapassar o limite do Windows.
    /// </summary>
    public string NomePastaMalote()
    {
        // A blank NomeFantasia falls back to RazaoSocial.
        var nomeBase = string.IsNullOrWhiteSpace(NomeFantasia) ? RazaoSocial : NomeFantasia!;
        var invalidos = Path.GetInvalidFileNameChars();
        // Trailing dots and spaces are dropped because Windows strips them from folder names. For
        // example, "Loja A/B. " becomes "Loja A_B".
        var nomeSaneado = new string(nomeBase.Select(c => invalidos.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        // Trimmed again after the cut so the cut does not leave a trailing space.
        if (nomeSaneado.Length > 60) nomeSaneado = nomeSaneado[..60].TrimEnd();
        // If both names are blank, the result is the document followed by a lone underscore.
        return $"{Documento}_{nomeSaneado}";
    }
}
