using System.Globalization;

namespace EmissorNFSe.Domain.Services;

/// <summary>
/// Variáveis que a discriminação do serviço aceita; a importação das notas antigas troca o mês
/// da competência por {COMPETENCIA} para que a mesma descrição sirva todo mês.
/// </summary>
public static class DiscriminacaoTemplate
{
    public static IReadOnlyList<string> Variaveis { get; } = ["{COMPETENCIA}", "{MES}", "{ANO}", "{DATA}"];

    /// <summary>
    /// {COMPETENCIA} = MM/AAAA da competência; {MES} = nome do mês e {ANO} = ano da competência;
    /// {DATA} = data de hoje (dd/MM/AAAA).
    /// </summary>
    public static string Aplicar(string? modelo, DateOnly hoje, DateOnly competencia)
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        return (modelo ?? string.Empty)
            .Replace("{COMPETENCIA}", competencia.ToString("MM/yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{MES}", br.DateTimeFormat.GetMonthName(competencia.Month), StringComparison.OrdinalIgnoreCase)
            .Replace("{ANO}", competencia.Year.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{DATA}", hoje.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }
}
