using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq.Expressions;

namespace EmissorNFSe.Infrastructure.Persistence.Conversores;

/// <summary>
/// Garante que todo DateTime persistido seja UTC: valores Local sao convertidos para UTC e os
/// demais recebem Kind = Utc. <see cref="DateTime.SpecifyKind"/> muda so o Kind, nao o valor.
/// Na leitura, o valor volta com Kind = Utc.
/// </summary>
public sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
{
    /// <summary>
    /// Unspecified values are taken as already UTC, so their clock time is kept unchanged and only
    /// Local values are shifted.
    /// </summary>
    public UtcDateTimeConverter() : base(
        valor => valor.Kind == DateTimeKind.Local ? valor.ToUniversalTime() : DateTime.SpecifyKind(valor, DateTimeKind.Utc),
        valor => DateTime.SpecifyKind(valor, DateTimeKind.Utc)) { }
}
