using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Escritorio;

/// <summary>
/// Geração de lotes na aba Escritório: fatura recorrente e importação por planilha. Ambas
/// montam a fila inteira antes de emitir — o usuário revisa antes de qualquer nota sair.
/// A emissão é sequencial, uma por vez, e cada item guarda seu próprio estado, o que
/// permite retomar de onde parou.
/// </summary>
public sealed class LoteEmissaoService(
    IDbContextFactory<EmissorDbContext> fabrica, EmissaoService emissao, IRelogio relogio)
{
    /// <summary>Pausa entre notas consecutivas — educado com o gateway público do Nacional.</summary>
    public TimeSpan PausaEntreNotas { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Depois disso, uma nota que falha de novo deixa de ser retentada sozinha.</summary>
    public const int MaximoTentativas = 5;

    /// <summary>
    /// Monta o lote do mês a partir dos contratos recorrentes ativos da empresa. Quem já tem
    /// item daquele contrato naquela competência é pulado — gerar de novo não duplica.
    /// </summary>
    public async Task<int> GerarRecorrentesAsync(Guid empresaId, DateOnly competencia,
        CancellationToken ct = default)
    {
        await using var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Dia de emissão relativo ao Brasil: gerar "antes do dia 5" é dia 5 em Brasília.
        var hoje = DateOnly.FromDateTime(relogio.UtcAgora.AddHours(-3));
        // Day 1 is the canonical form: the contract bounds, the current-month test and the key all
        // compare month starts.
        competencia = new DateOnly(competencia.Year, competencia.Month, 1);

        // No mês corrente, só entram os contratos cujo dia de emissão já chegou.
        var mesCorrente = competencia == new DateOnly(hoje.Year, hoje.Month, 1);
        var contratos = await db.ContratosRecorrentes
            .Where(c => c.EmpresaId == empresaId && c.Ativo)
            .ToListAsync(ct).ConfigureAwait(false);
        var tomadores = await db.Tomadores
            .Where(t => t.EmpresaId == empresaId)
            .ToDictionaryAsync(t => t.Id, ct).ConfigureAwait(false);

        var criados = 0;
        foreach (var c in contratos)
        {
            if (c.Inicio is { } ini && competencia < new DateOnly(ini.Year, ini.Month, 1)) continue;
            if (c.Fim is { } fim && competencia > new DateOnly(fim.Year, fim.Month, 1)) continue;
            // Clamping makes a day of 29 to 31 count as 28, so every month reaches it, February
            // included; a day of 0 or less counts as 1. Past and future months skip this check.
            if (mesCorrente && hoje.Day < Math.Clamp(c.DiaEmissao, 1, 28)) continue;

            var chave = $"contrato:{c.Id:N}:{competencia:yyyy-MM}";
            var existe = await db.LoteEmissao
                .AnyAsync(x => x.EmpresaId == empresaId && x.ChaveIdempotencia == chave, ct)
                .ConfigureAwait(false);
            if (existe) continue;

            db.LoteEmissao.Add(new ItemLoteEmissao
            {
                EmpresaId = empresaId,
                Origem = OrigemItemLote.Recorrencia,
                ContratoId = c.Id,
                ChaveIdempotencia = chave,
                Lote = $"Recorrente {competencia:MM/yyyy}",
                TomadorId = c.TomadorId,
                TomadorNome = tomadores.TryGetValue(c.TomadorId, out var t) ? t.Nome : "?",
                ServicoFavoritoId = c.ServicoFavoritoId,
                Valor = c.Valor,
                Competencia = competencia,
                Discriminacao = c.Discriminacao,
            });
            criados++;
        }
        // One save for the whole batch: either every new item is stored or none is.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return criados;
    }

    /// <summary>
    /// Lê uma planilha (.xlsx/.csv) com colunas Cliente, CPF/CNPJ, Valor e Serviço (e opcionais
    /// Competência e Discriminação), cadastra tomadores que ainda não existem e monta o lote.
    /// Linhas inválidas viram <see cref="ErroImportacao"/>; as válidas são geradas.
    /// </summary>
    public async Task<ResultadoImportacao> ImportarPlanilhaAsync(Guid empresaId, string caminho,
        CancellationToken ct = default)
    {
        var linhas = Path.GetExtension(caminho).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? LerCsv(caminho)
            : LerXlsx(caminho);
        var erros = new List<ErroImportacao>();
        // An empty file is reported as a single error on row 1 with zero counts.
        if (linhas.Count == 0)
            return new ResultadoImportacao(0, 0, 0, [new ErroImportacao(1, "Planilha vazia ou sem cabeçalho.")]);

        // Idempotência por conteúdo: re-importar a mesma planilha não duplica o lote.
        var hashArquivo = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(caminho, ct).ConfigureAwait(false)))[..16];
        var loteNome = $"{Path.GetFileNameWithoutExtension(caminho)} ({DateTime.Now:dd/MM HH:mm})";

        await using var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var servicos = await db.ServicosFavoritos
            .Where(s => s.EmpresaId == empresaId && s.Ativo)
            .OrderBy(s => s.Ordem)
            .ToListAsync(ct).ConfigureAwait(false);
        // Keyed by document: ToDictionaryAsync throws if two clients of the company share one.
        var tomadores = await db.Tomadores
            .Where(t => t.EmpresaId == empresaId && t.Documento != null)
            .ToDictionaryAsync(t => t.Documento!, ct).ConfigureAwait(false);

        var criados = 0; var duplicados = 0; var novosTomadores = 0;
        var hoje = DateOnly.FromDateTime(relogio.UtcAgora.AddHours(-3));

        foreach (var (linha, campos) in linhas)
        {
            // Returns the first non-blank value among the alternative column names, trimmed. The
            // names must be in the normalized form of the headers, e.g. "Razão Social" becomes
            // "razaosocial".
            string? Col(params string[] nomes) => nomes.Select(n => campos.GetValueOrDefault(n))
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

            // A document typed as a number lost its leading zeros: it is read again as a CPF, then as a CNPJ.
            var docTexto = Col("cpfcnpj", "cnpjcpf", "cnpj", "cpf", "documento");
            if (!DocumentoFederal.TryParse(docTexto, out var doc) && !(docTexto?.All(char.IsAsciiDigit) == true
                    && (DocumentoFederal.TryParse(docTexto.PadLeft(11, '0'), out doc) || DocumentoFederal.TryParse(docTexto.PadLeft(14, '0'), out doc))))
            { erros.Add(new ErroImportacao(linha, "CPF/CNPJ inválido ou ausente.")); continue; }
            // "R$ 1.234,56" loses "R$" and parses under pt-BR rules as 1234.56. Zero and negative
            // values are rejected.
            if (!decimal.TryParse(Col("valor")?.Replace("R$", "", StringComparison.Ordinal),
                    NumberStyles.Currency, PtBr, out var valor) || valor <= 0)
            { erros.Add(new ErroImportacao(linha, "Valor inválido.")); continue; }

            var servicoTexto = Col("servico", "codigo");
            // With no service column, the row takes the first active favorite by Ordem. Otherwise
            // the text must equal an alias, ignoring case, or the national tax code exactly.
            var servico = servicoTexto is null
                ? servicos.FirstOrDefault()
                : servicos.FirstOrDefault(s => s.Apelido.Equals(servicoTexto, StringComparison.OrdinalIgnoreCase)
                    || s.CodigoTributacaoNacional == servicoTexto);
            if (servico is null)
            { erros.Add(new ErroImportacao(linha, $"Serviço '{servicoTexto}' não encontrado entre os favoritos.")); continue; }

            var comp = new DateOnly(hoje.Year, hoje.Month, 1);
            var compTexto = Col("competencia");
            // "03/2025" is parsed as "01/03/2025". Without the column, comp keeps the current
            // month in Brasília time.
            if (compTexto is not null && !DateOnly.TryParseExact("01/" + compTexto, "dd/MM/yyyy",
                    PtBr, DateTimeStyles.None, out comp))
            { erros.Add(new ErroImportacao(linha, "Competência deve estar no formato MM/AAAA.")); continue; }

            // Putting the new client in the dictionary makes later rows with the same document
            // reuse it instead of creating a second one.
            if (!tomadores.TryGetValue(doc.Valor, out var tomador))
            {
                var nome = Col("nome", "razaosocial", "cliente");
                if (nome is null) { erros.Add(new ErroImportacao(linha, "Cliente não cadastrado: informe a coluna Nome.")); continue; }
                tomador = new Tomador
                {
                    EmpresaId = empresaId,
                    TipoIdentificacao = doc.IsCnpj ? TipoIdentificacaoPessoa.Cnpj : TipoIdentificacaoPessoa.Cpf,
                    Documento = doc.Valor,
                    Nome = nome,
                    Email = Col("email"),
                };
                db.Tomadores.Add(tomador);
                tomadores[doc.Valor] = tomador;
                novosTomadores++;
            }

            // The file hash plus the row number identify the row. Re-importing the same bytes
            // skips every row as a duplicate, while changing any byte yields a new hash and queues
            // all rows again. The hash is 16 hex digits, the first 64 bits of SHA-256.
            var chave = $"planilha:{hashArquivo}:{linha}";
            var existe = await db.LoteEmissao
                .AnyAsync(x => x.EmpresaId == empresaId && x.ChaveIdempotencia == chave, ct)
                .ConfigureAwait(false);
            if (existe) { duplicados++; continue; }

            db.LoteEmissao.Add(new ItemLoteEmissao
            {
                EmpresaId = empresaId,
                Origem = OrigemItemLote.Planilha,
                ChaveIdempotencia = chave,
                Lote = loteNome,
                TomadorId = tomador.Id,
                TomadorNome = tomador.Nome,
                ServicoFavoritoId = servico.Id,
                Valor = valor,
                Competencia = comp,
                Discriminacao = Col("discriminacao", "descricao"),
            });
            criados++;
        }
        // Valid rows and new clients are saved together even when other rows failed; the errors
        // only go back to the caller.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return new ResultadoImportacao(criados, duplicados, novosTomadores, erros);
    }

    /// <summary>
    /// Emite a fila inteira: tudo que está Rascunho, na ordem em que foi criado. Cada nota vira
    /// DPS isolada via <see cref="EmissaoService"/>. Itens aguardando consulta são
    /// reconciliados antes pela consulta por ID de DPS.
    /// </summary>
    public async Task<ResultadoLote> ProcessarAsync(Guid empresaId, IProgress<ProgressoLote>? progresso = null,
        CancellationToken ct = default)
    {
        // Itens aguardando consulta são reconciliados antes de qualquer nova emissão.
        await ResolverAguardandoAsync(empresaId, ct).ConfigureAwait(false);

        List<Guid> ids;
        // Interrupted items are moved to Aguardando only after ResolverAguardandoAsync has run, so
        // they are not reconsulted in this run; they stay out of the Rascunho list and wait for
        // the next call.
        await using (var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            // Itens que ficaram em Processando (envio interrompido) talvez tenham chegado ao
            // fiscal: passam a aguardar consulta em vez de serem reemitidos.
            await db.LoteEmissao
                .Where(i => i.EmpresaId == empresaId && i.Status == StatusItemLote.Processando)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, StatusItemLote.Aguardando), ct)
                .ConfigureAwait(false);

            // Snapshot of ids: items queued while this loop runs wait for the next call.
            ids = await db.LoteEmissao
                .Where(i => i.EmpresaId == empresaId && i.Status == StatusItemLote.Rascunho)
                .OrderBy(i => i.CriadoEmUtc)
                .Select(i => i.Id)
                .ToListAsync(ct).ConfigureAwait(false);
        }

        var sucesso = 0; var pendentes = 0; var falhas = 0;
        for (var n = 0; n < ids.Count; n++)
        {
            // Cancellation is checked only between items. An item cancelled mid-send stays in
            // Processando and becomes Aguardando on the next run.
            ct.ThrowIfCancellationRequested();
            // A fresh context per item, saved before and after the send, so each item's state is
            // stored on its own and nothing tracked carries over to the next one.
            await using var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
            var item = await db.LoteEmissao.SingleAsync(i => i.Id == ids[n], ct).ConfigureAwait(false);
            progresso?.Report(new ProgressoLote(n, ids.Count, $"{item.TomadorNome} — {item.Valor.ToString("C", PtBr)}"));

            // Tentativa registrada antes do envio: se a internet cair no meio, a próxima
            // rodada sabe que esta nota talvez tenha chegado e consulta em vez de reemitir.
            item.Status = StatusItemLote.Processando;
            // Incremented once per send; ResolverAguardandoAsync compares it against
            // MaximoTentativas.
            item.Tentativas++;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            var resultado = await emissao.EmitirAsync(new PedidoEmissao
            {
                EmpresaId = empresaId,
                ServicoFavoritoId = item.ServicoFavoritoId,
                TomadorId = item.TomadorId,
                Valor = item.Valor,
                Competencia = item.Competencia,
                Discriminacao = item.Discriminacao,
            }, ct).ConfigureAwait(false);

            // A failed result without a note keeps the earlier note id, so a later consultation
            // can still find the note from a previous attempt.
            item.NotaEmitidaId = resultado.Nota?.Id ?? item.NotaEmitidaId;
            if (resultado.Sucesso)
            {
                item.Status = StatusItemLote.Emitida;
                item.NumeroNFSe = resultado.Nota?.NumeroNFSe;
                item.UltimoErro = null;
                sucesso++;
            }
            else if (resultado.Pendente)
            {
                item.Status = StatusItemLote.Aguardando;
                item.UltimoErro = resultado.Mensagem?.Titulo;
                pendentes++;
            }
            else
            {
                item.Status = StatusItemLote.Falhou;
                // Trim drops the trailing space when there is no technical detail.
                item.UltimoErro = resultado.Mensagem is { } m
                    ? $"{m.Titulo}: {m.Explicacao} {m.DetalheTecnico}".Trim()
                    : "Falha desconhecida";
                falhas++;
            }
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            // Pausa educada com o gateway entre notas — só quando vem outra.
            if (n < ids.Count - 1)
                await Task.Delay(PausaEntreNotas, ct).ConfigureAwait(false);
        }

        progresso?.Report(new ProgressoLote(ids.Count, ids.Count, null));
        return new ResultadoLote(sucesso, pendentes, falhas);
    }

    /// <summary>
    /// Itens que ficaram aguardando (nota travada para consulta por queda de conexão) são
    /// reconsultados pela DPS antes de qualquer reemissão.
    /// </summary>
    private async Task ResolverAguardandoAsync(Guid empresaId, CancellationToken ct)
    {
        await using var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var aguardando = await db.LoteEmissao
            .Where(i => i.EmpresaId == empresaId && i.Status == StatusItemLote.Aguardando)
            .ToListAsync(ct).ConfigureAwait(false);
        // Without waiting items, the gateway is not consulted at all.
        if (aguardando.Count == 0) return;
        await emissao.ResolverPendentesAsync(empresaId, ct).ConfigureAwait(false);
        // A consulta reescreve NotaEmitida — a nota é lida depois dela, sem rastreamento.
        foreach (var item in aguardando)
        {
            var nota = item.NotaEmitidaId is { } id
                ? await db.NotasEmitidas.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
                    .ConfigureAwait(false)
                : null;
            // Only an authorized note settles the item. A rejected note, or no note at all (no
            // NotaEmitidaId, or no row for it), sends the item back for reissue. Any other status
            // leaves it in Aguardando for a later consultation.
            switch (nota?.StatusTransmissao)
            {
                case StatusTransmissao.Autorizada:
                    item.Status = StatusItemLote.Emitida;
                    item.NumeroNFSe = nota.NumeroNFSe;
                    item.UltimoErro = null;
                    continue;
                case null:
                case StatusTransmissao.Rejeitada:
                    break;
                default:
                    continue;
            }
            // Reached only from the null and Rejeitada cases. With MaximoTentativas = 5, an item
            // whose fifth send was rejected becomes Falhou. ProcessarAsync never picks it up
            // again, since it only reads Rascunho.
            item.Status = item.Tentativas >= MaximoTentativas
                ? StatusItemLote.Falhou : StatusItemLote.Rascunho;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Lê um CSV com a primeira linha como cabeçalho (separador: ';' ou ','). Os nomes
    /// de coluna passam por <see cref="Normalizar"/>, que trata acento/caixa/pontuação.</summary>
    private static List<(int Linha, Dictionary<string, string> Campos)> LerCsv(string caminho)
    {
        var tudo = File.ReadAllLines(caminho, Encoding.UTF8);
        if (tudo.Length < 2) return [];
        // The header decides the separator: ';' wins ties, including a header with neither.
        var sep = tudo[0].Count(c => c == ';') >= tudo[0].Count(c => c == ',') ? ';' : ',';
        var cabecalho = tudo[0].Split(sep).Select(Normalizar).ToList();
        var resultado = new List<(int, Dictionary<string, string>)>();
        for (var i = 1; i < tudo.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(tudo[i])) continue;
            var cols = tudo[i].Split(sep);
            var campos = new Dictionary<string, string>();
            // A row shorter than the header lacks the trailing columns, which Col treats as
            // absent.
            for (var k = 0; k < cabecalho.Count && k < cols.Length; k++)
                campos[cabecalho[k]] = cols[k].Trim().Trim('"');
            // Line numbers are 1-based file lines, with the header as 1 and skipped blank lines
            // still counted, so errors point at the file.
            resultado.Add((i + 1, campos));
        }
        return resultado;
    }

    /// <summary>Lê a primeira planilha da pasta de trabalho, linha 1 = cabeçalho. Células
    /// numéricas saem no formato brasileiro, as inteiras sem casas decimais.</summary>
    private static List<(int Linha, Dictionary<string, string> Campos)> LerXlsx(string caminho)
    {
        using var wb = new XLWorkbook(caminho);
        var range = wb.Worksheets.First().RangeUsed();
        if (range is null) return [];
        // The first used row is the header, wherever it starts; RowNumber below is the sheet row.
        var cabecalho = range.FirstRow().Cells().Select(c => Normalizar(c.GetString())).ToList();
        var resultado = new List<(int, Dictionary<string, string>)>();
        foreach (var row in range.RowsUsed().Skip(1))
        {
            var campos = new Dictionary<string, string>();
            for (var c = 0; c < cabecalho.Count; c++)
            {
                var cell = row.Cell(c + 1);
                // Numbers are rendered in pt-BR, e.g. 1234.5 becomes "1234,5", which the value parser
                // reads back; a whole number keeps all its digits, so a CNPJ typed as a number stays one.
                // A date (Excel turns "03/2026" into one) is rendered as the competência it names.
                campos[cabecalho[c]] = cell.DataType switch
                {
                    XLDataType.Number => cell.GetDouble().ToString("0.##", PtBr),
                    XLDataType.DateTime => cell.GetDateTime().ToString("MM/yyyy", PtBr),
                    _ => cell.GetFormattedString(),
                };
            }
            resultado.Add((row.RowNumber(), campos));
        }
        return resultado;
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Lower + sem acento + sem espaço/underscore/pontuação, consistente em ambos os
    /// lados do casamento. Chave de <see cref="Dictionary{,}"/> precisa ser exata — qualquer
    /// divergência faz header do produtor não casar com a coluna esperada.</summary>
    internal static string Normalizar(string s) => new(
        s.ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(char.IsAsciiLetterOrDigit).ToArray());
}
