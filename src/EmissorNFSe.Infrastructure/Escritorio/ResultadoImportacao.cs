/*
 * Immutable records report outcomes: import totals with their error list, batch progress counts,
 * and per-status batch emission totals.
 */
using System.Collections.Generic;

namespace EmissorNFSe.Infrastructure.Escritorio;

/// <summary>Resultado da importação de notas.</summary>
public sealed record ResultadoImportacao(
    int Importados,
    int JaExistentes,
    int TomadoresCriados,
    IReadOnlyList<ErroImportacao> Erros);

/// <summary>
/// Atual is nullable, so consumers must handle null.
/// </summary>
public sealed record ProgressoLote(int Processados, int Total, string? Atual);

public sealed record ResultadoLote(int Emitidas, int AguardandoGoverno, int Rejeitadas);
