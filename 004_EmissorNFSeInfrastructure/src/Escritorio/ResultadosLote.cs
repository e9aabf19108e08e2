namespace EmissorNFSe.Infrastructure.Escritorio;

/// <summary>Linha da planilha enviada com problema: número da linha (1 = cabeçalho) e motivo.</summary>
public sealed record ErroImportacao(int Linha, string Motivo);

/// <summary>Resultado da importação de planilha: criados, já existentes (re-import) e erros
/// por linha. Nada é emitido nesta etapa — emitir é <see cref="Escritorio.LoteEmissaoService.ProcessarAsync"/>.</summary>
public sealed record ResultadoImportacao(
    int Importados, int Duplicados, int TomadoresNovos, IReadOnlyList<ErroImportacao> Erros);

/// <summary>Progresso do lote: notas processadas de <paramref name="Total"/>.</summary>
public sealed record ProgressoLote(int Processadas, int Total, string? Atual);

/// <summary>Totais do lote ao final: emitidas, pendentes (gateway) e falhas permanentes.</summary>
public sealed record ResultadoLote(int Emitidas, int ComPendencia, int Falhas);
