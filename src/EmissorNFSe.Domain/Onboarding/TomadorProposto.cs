/*
 * Immutable proposal for one tomador found during onboarding, with identity, contact details and
 * how often it occurred.
 */
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Onboarding;

public sealed record TomadorProposto
{
    public required TipoIdentificacaoPessoa TipoIdentificacao { get; init; }
    /// <summary>
    /// Nullable, so a proposal can exist without a document; only TipoIdentificacao and Nome must
    /// be set.
    /// </summary>
    public string? Documento { get; init; }
    public required string Nome { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public Endereco? Endereco { get; init; }
    public string? Email { get; init; }
    public string? Telefone { get; init; }
    public int Ocorrencias { get; init; }
    public string? HashServicoMaisUsado { get; init; }
}
