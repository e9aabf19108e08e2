using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq.Expressions;

namespace EmissorNFSe.Infrastructure.Persistence.Conversores;

/// <summary>
/// Converte decimal (monetario) para long no banco: persiste o valor escalado pela
/// casa fixa. Valores 0,00 viram 0.
/// </summary>
public sealed class DecimalEscaladoConverter : ValueConverter<decimal, long>
{
    /// <summary>
    /// Escala fixa de 4 casas decimais: um decimal vale `valor * Escala` em unidades inteiras armazenadas.
    /// </summary>
    public const decimal Escala = 10000m;

    /// <summary>
    /// 12.34567 becomes 123457, so a fifth decimal is lost: Convert.ToInt64 rounds ties to even and
    /// throws OverflowException beyond the long range.
    /// </summary>
    public DecimalEscaladoConverter() : base(
        valor => Convert.ToInt64(valor * Escala),
        valor => valor / Escala) { }
}
