using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Tomador local da empresa, com preferências de exibição para reduzir cliques
/// operacionais e riscos de escolher o cliente errado.
/// </summary>
public sealed class Tomador : EntidadeDaEmpresa
{
    public TipoIdentificacaoPessoa TipoIdentificacao { get; set; }
    /// <summary>
    /// May be null. TipoIdentificacao tells which kind of identification applies.
    /// </summary>
    public string? Documento { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string? InscricaoMunicipal { get; set; }
    public Endereco? Endereco { get; set; }

    /// <summary>País do endereço do tomador.</summary>
    public string? CodigoPais { get; set; }
    public string? Email { get; set; }
    public string? Telefone { get; set; }
    public string? WhatsApp { get; set; }
    /// <summary>
    /// Template suggested by default when issuing for this customer.
    /// </summary>
    public Guid? ServicoFavoritoPadraoId { get; set; }
    public DateTime? UltimaEmissaoUtc { get; set; }
}
