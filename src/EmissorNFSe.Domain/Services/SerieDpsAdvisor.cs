using System.Globalization;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Services;

/// <summary>Uma série vista nas notas já emitidas, com o processo de emissão que a usou.</summary>
public sealed record SerieObservada(
    string Serie, ProcessoEmissao Processo, long UltimoNumero, int Quantidade, DateTime? UltimaEmissaoUtc);

public sealed record SugestaoSerieDps(string Serie, long ProximoNumero, string Justificativa);

/// <summary>
/// Sugere a série e o próximo número das DPS deste aplicativo: continua a série que um
/// aplicativo do contribuinte já usava; sem ela, usa uma série 900+ que os emissores públicos
/// (site/aplicativo do fisco) não usaram, começando do 1, para os números nunca colidirem.
/// </summary>
public static class SerieDpsAdvisor
{
    public static SugestaoSerieDps Sugerir(IReadOnlyCollection<SerieObservada> observadas)
    {
        var propria = observadas
            .Where(s => s.Processo == ProcessoEmissao.ViaContribuinte)
            .OrderByDescending(s => s.UltimaEmissaoUtc ?? DateTime.MinValue)
            .ThenByDescending(s => s.Quantidade)
            .FirstOrDefault();
        if (propria is not null)
            return new(propria.Serie, propria.UltimoNumero + 1,
                $"Continua a série {propria.Serie} usada pelo sistema anterior (última DPS nº {propria.UltimoNumero}).");

        var usadas = observadas.Select(s => s.Serie.TrimStart('0')).ToHashSet();
        int serie = 900;
        while (usadas.Contains(serie.ToString(CultureInfo.InvariantCulture))) serie++;
        string texto = serie.ToString(CultureInfo.InvariantCulture);
        return new(texto, 1, observadas.Count == 0
            ? $"Nenhuma série anterior encontrada: começa a série {texto} no número 1."
            : $"As séries encontradas são do emissor público; a série {texto} começa no 1 para não colidir com elas.");
    }
}
