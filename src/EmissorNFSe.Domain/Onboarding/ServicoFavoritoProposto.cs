/*
 * Immutable proposal for one favorite service found during onboarding, holding its codes,
 * description, tax rule and usage counts, all fixed at creation through init-only properties.
 */
namespace EmissorNFSe.Domain.Onboarding;

public sealed record ServicoFavoritoProposto
{
    public required string ApelidoSugerido { get; init; }
    public required string CodigoTributacaoNacional { get; init; }
    public string? CodigoTributacaoMunicipal { get; init; }
    public string? CodigoNbs { get; init; }
    public string? CodigoLocalPrestacao { get; init; }
    public required string Descricao { get; init; }
    /// <summary>
    /// Raw JSON text, which this record neither parses nor validates.
    /// </summary>
    public required string RegraTributariaJson { get; init; }
    public bool PossuiIbsCbs { get; init; }
    public required string HashDeduplicacao { get; init; }
    public int Ocorrencias { get; init; }
    public decimal UltimoValor { get; init; }
    public DateTime? UltimoUsoUtc { get; init; }
}
