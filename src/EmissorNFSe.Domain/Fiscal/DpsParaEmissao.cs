/*
 * Gathers the data needed to issue one DPS as an immutable record; the required members must be
 * set in the object initializer, while the optional ones default to null, or to zero for the
 * discount.
 */
using EmissorNFSe.Domain.Entities;

namespace EmissorNFSe.Domain.Fiscal;

public sealed record DpsParaEmissao
{
    public required string Serie { get; init; }
    public required long NumeroDps { get; init; }
    public required DateOnly Competencia { get; init; }
    public required DateTime DataHoraEmissaoUtc { get; init; }
    public required ServicoFavorito Servico { get; init; }
    public Tomador? Tomador { get; init; }
    public required decimal ValorServico { get; init; }
    public decimal ValorDescontoIncondicionado { get; init; }
    public required string Discriminacao { get; init; }
    public string? ChaveSubstituida { get; init; }
    public string? InformacoesComplementares { get; init; }
}
