using EmissorNFSe.Domain.Services;

namespace EmissorNFSe.Domain.Onboarding;

public sealed record OnboardingAnalise
{
    public required IReadOnlyList<ArquivoAnalisado> Arquivos { get; init; }
    public required IReadOnlyList<OnboardingAlerta> Alertas { get; init; }
    public EmpresaProposta? Empresa { get; init; }
    public required IReadOnlyList<ServicoFavoritoProposto> Servicos { get; init; }
    public required IReadOnlyList<TomadorProposto> Tomadores { get; init; }
    public required IReadOnlyList<SerieObservada> SeriesObservadas { get; init; }
    public SugestaoSerieDps? SugestaoSerie { get; init; }
    /// <summary>
    /// True only when Empresa is set and no alert is Erro; an empty Alertas list passes
    /// because All returns true.
    /// </summary>
    public bool PodeAplicar => Empresa is not null
        && Alertas.All(a => a.Severidade != SeveridadeAlerta.Erro);
}
