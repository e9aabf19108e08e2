/*
 * Immutable record holding a person's identification type and document, names, municipal
 * registration, address, country code and contacts, set only through initializers or
 * with-expressions.
 */
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.FiscalEngine.Xml;

public sealed record PessoaLida
{
    /// <summary>
    /// Defaults to CPF even when Documento is left null.
    /// </summary>
    public TipoIdentificacaoPessoa TipoIdentificacao { get; init; } = TipoIdentificacaoPessoa.Cpf;
    public string? Documento { get; init; }
    public string Nome { get; init; } = string.Empty;
    public string? NomeFantasia { get; init; }
    public string InscricaoMunicipal { get; init; } = string.Empty;
    public Endereco? Endereco { get; init; }
    public string? CodigoPais { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}
