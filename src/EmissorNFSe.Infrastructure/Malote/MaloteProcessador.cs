/*
 * Runs the background delivery queue that sends fiscal documents to the accounting office over the
 * configured channels. Each pass first enqueues the periodic weekly or monthly bundles. It then
 * reserves a batch of due items under a time-limited lease in a short transaction. Each item is
 * processed in its own context: the package is built from stored XML and PDF files or from
 * generated spreadsheets and zips, then handed to the channel implementation. The outcome is
 * recorded on the queue item, and the source rows are stamped as sent.
 */
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Malote.Canais;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>Processa a fila do malote digital em background.</summary>
public sealed class MaloteProcessador
{
    /// <summary>
    /// Maximum number of items reserved per pass; items beyond this wait for a later pass.
    /// </summary>
    public const int TamanhoLote = 20;
    /// <summary>
    /// Day of the local month from which the previous month's bundle or summary is enqueued, so on
    /// days 1 and 2 only weekly items can be created.
    /// </summary>
    public const int DiaMaloteMensal = 3;
    /// <summary>
    /// Reservation length: an item reserved at time T is locked until T + 15 min. After that,
    /// another pass may pick it up again if it is still Processando.
    /// </summary>
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Built once per process and shared by the schedule and the audit text, so both agree on local
    /// dates.
    /// </summary>
    private static readonly TimeZoneInfo Brasilia = ObterFuso();

    /// <summary>
    /// Every phase opens its own short-lived context, so the reservation is committed before any
    /// slow delivery starts.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly IEnumerable<ICanalEntrega> _canais;
    private readonly ArmazenamentoDocumentos _armazenamento;
    private readonly ResumoCompetenciaService _resumos;
    private readonly CaminhosAplicativo _caminhos;
    private readonly IRelogio _relogio;
    private readonly ILogger<MaloteProcessador> _log;

    public MaloteProcessador(IDbContextFactory<EmissorDbContext> fabrica, IEnumerable<ICanalEntrega> canais,
        ArmazenamentoDocumentos armazenamento, ResumoCompetenciaService resumos, CaminhosAplicativo caminhos,
        IRelogio relogio, ILogger<MaloteProcessador> log)
    {
        _fabrica = fabrica;
        _canais = canais;
        _armazenamento = armazenamento;
        _resumos = resumos;
        _caminhos = caminhos;
        _relogio = relogio;
        _log = log;
    }

    /// <summary>Plantão da fila: gera pendências periódicas e processa itens até esgotar o que está elegível.</summary>
    public async Task<int> ProcessarAsync(CancellationToken ct)
    {
        // Periodic items are created before the query below, so anything they make due right now
        // can join this same batch.
        await AgendarPeriodicosAsync(ct).ConfigureAwait(false);
        // Captured once, so the eligibility test and the lease expiry both use the same instant.
        var agora = _relogio.UtcAgora;

        // Reserva os itens elegíveis em uma transação curta (Pendente/FalhaTemporaria maduro ou Processando expirado).
        var ids = new List<Guid>();
        {
            await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Besides due Pendente/FalhaTemporaria items, this reclaims Processando items whose lease ran
            // out, such as those left by a pass that was cancelled or stopped. At most 20 are
            // taken, oldest due first.
            var elegiveis = await db.AccountingSyncQueue
                .Where(i => ((i.Status == StatusFila.Pendente || i.Status == StatusFila.FalhaTemporaria) && i.ProximaTentativaUtc <= agora)
                         || (i.Status == StatusFila.Processando && i.BloqueadoAteUtc < agora))
                .OrderBy(i => i.ProximaTentativaUtc).Take(TamanhoLote).ToListAsync(ct).ConfigureAwait(false);
            foreach (var i in elegiveis)
            {
                i.Status = StatusFila.Processando;
                i.BloqueadoAteUtc = agora + Lease;
            }
            // The status change is saved here, before delivery, which keeps another pass from
            // picking up the same items while this one works.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            ids = elegiveis.Select(i => i.Id).ToList();
        }

        var enviados = 0;
        // Items run one after another, each in a fresh context. The result counts only successful
        // sends; postponed or failed items are not counted.
        foreach (var id in ids)
        {
            // Checked between items: after cancellation the remaining reserved items stay
            // Processando until their lease lapses.
            ct.ThrowIfCancellationRequested();
            if (await ProcessarItemAsync(id, ct).ConfigureAwait(false)) enviados++;
        }
        return enviados;
    }

    private async Task<bool> ProcessarItemAsync(Guid id, CancellationToken ct)
    {
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        // These lookups sit outside the try, so a missing row throws straight out of the pass, and
        // the item keeps its lease without any failure being recorded.
        var item = await db.AccountingSyncQueue.SingleAsync(i => i.Id == id, ct).ConfigureAwait(false);
        var empresa = await db.Empresas.SingleAsync(e => e.Id == item.EmpresaId, ct).ConfigureAwait(false);
        // Temporary files registered while the package is built; the finally block deletes them
        // whatever the outcome.
        var temporarios = new List<string>();
        try
        {
            // The channel configuration is re-read at send time, so disabling a channel after
            // enqueueing turns the item into a permanent failure rather than a send.
            var canaisAtivos = await MaloteEnfileirador.CanaisAtivosAsync(db, item.EmpresaId, ct).ConfigureAwait(false);
            var config = canaisAtivos.FirstOrDefault(c => c.Canal == item.Canal)
                ?? throw new EntregaPermanenteException($"Canal {item.Canal} desabilitado ou removido.");
            var canal = _canais.FirstOrDefault(c => c.Canal == item.Canal)
                ?? throw new EntregaPermanenteException($"Canal {item.Canal} sem implementação registrada.");
            // E-mail uses its configured attachment limit. Every other channel gets a fixed 200 ×
            // 1024 × 1024 = 209,715,200 bytes.
            var limiteBytes = item.Canal == CanalEntrega.Email
                ? CanalConfigSerializer.Ler<ConfigEmail>(config).TamanhoMaximoAnexosBytes
                : 200L * 1024 * 1024;
            var pacote = await MontarPacoteAsync(db, empresa, item, limiteBytes, temporarios, ct).ConfigureAwait(false);
            var comprovante = await canal.EnviarAsync(pacote, config, ct).ConfigureAwait(false);

            // A fresh clock reading is taken, because delivery may have taken long after the
            // reservation.
            var agora = _relogio.UtcAgora;
            // An exception raised from here on, after the channel accepted the package, still
            // falls into the general catch below and is recorded as a failed attempt.
            item.RegistrarSucesso(comprovante, agora);
            // ExecuteUpdateAsync writes immediately, ahead of the SaveChanges that persists the
            // item's success. Both ignore cancellation: the package is already delivered, and an
            // item left Processando would be sent again when its lease expires.
            await MarcarOrigemEnviadaAsync(db, item, agora, CancellationToken.None).ConfigureAwait(false);
            db.Auditoria.Add(new RegistroAuditoria
            {
                EmpresaId = item.EmpresaId, MomentoUtc = agora, Categoria = "Malote",
                Acao = "Enviado",
                Descricao = $"Enviado ao escritório em {TimeZoneInfo.ConvertTimeFromUtc(agora, Brasilia):dd/MM HH:mm} ({NomeCanal(item.Canal)}): {pacote.Assunto}",
                Referencia = item.ChaveAcesso ?? item.ChaveIdempotencia,
                UsuarioWindows = Environment.UserName
            });
            await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
            // Returns before the shared SaveChanges at the end, which only runs for the three
            // catch paths.
            return true;
        }
        catch (EntregaAdiadaException ea)
        {
            // A postponement does not increment Tentativas, so waiting for a PDF does not use up
            // attempts.
            item.Status = StatusFila.Pendente;            // volta à fila agendada, não é erro
            item.BloqueadoAteUtc = null;
            item.ProximaTentativaUtc = _relogio.UtcAgora + ea.Espera;
            item.UltimoErro = ea.Message;
        }
        catch (EntregaPermanenteException ep)
        {
            item.Tentativas++;
            // FalhaDefinitiva is outside the reservation query's statuses, so the item is never
            // picked up again.
            item.Status = StatusFila.FalhaDefinitiva;
            item.BloqueadoAteUtc = null;
            item.UltimoErro = ep.Message;
            _log.LogWarning("Malote {Chave}: falha definitiva — {Erro}", item.ChaveIdempotencia, ep.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            item.RegistrarFalha(ex.Message, _relogio.UtcAgora);
            _log.LogInformation("Malote {Chave}: tentativa {N} falhou — {Erro}", item.ChaveIdempotencia,
                item.Tentativas, ex.Message);
        }
        finally
        {
            foreach (var temp in temporarios)
                try { File.Delete(temp); } catch (IOException) { }
        }
        // Saved with no token, so the recorded outcome is stored even if the pass is being
        // cancelled.
        await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        return false;
    }

    /// <summary>Monta o pacote de entrega do item (lê XML/PDF do armazenamento; gera Excel/CSV/zip no temporário).</summary>
    internal async Task<PacoteEntrega> MontarPacoteAsync(EmissorDbContext db, Empresa empresa, AccountingSyncQueueItem item,
        long limiteBytes, List<string> temporarios, CancellationToken ct)
    {
        var arquivos = new List<ArquivoEntrega>();
        var metadados = new Dictionary<string, string>();

        // Silently skips null paths and files that are absent from storage. Callers that require a
        // file check for it themselves and throw first.
        void AdicionarSeExiste(string? rel, string contentType)
        {
            if (rel is not null && _armazenamento.Existe(rel)) arquivos.Add(new ArquivoEntrega(_armazenamento.Absoluto(rel), rel, contentType));
        }

        switch (item.TipoItem)
        {
            case TipoItemMalote.NotaEmitida:
            case TipoItemMalote.NotaTomada:
                {
                    NotaFiscalBase nota;
                    if (item.TipoItem == TipoItemMalote.NotaEmitida)
                        nota = await db.NotasEmitidas.SingleAsync(n => n.Id == item.ReferenciaId, ct).ConfigureAwait(false);
                    else
                        nota = await db.NotasTomadas.SingleAsync(n => n.Id == item.ReferenciaId, ct).ConfigureAwait(false);
                    // Without the XML there is nothing to deliver, so this is treated as permanent
                    // rather than retried.
                    if (!_armazenamento.Existe(nota.CaminhoXml)) throw new EntregaPermanenteException("XML da nota não encontrado no armazenamento local.");
                    // Aguarda o PDF do DANFSe por até 24h.
                    if (!_armazenamento.Existe(nota.CaminhoPdf) && _relogio.UtcAgora - item.CriadoEmUtc < TimeSpan.FromHours(24))
                        throw new EntregaAdiadaException("Aguardando o PDF do DANFSe.", TimeSpan.FromMinutes(15));
                    AdicionarSeExiste(nota.CaminhoXml, "application/xml");
                    AdicionarSeExiste(nota.CaminhoPdf, "application/pdf");
                    var tipoTxt = item.TipoItem == TipoItemMalote.NotaEmitida ? "emitida" : "tomada";
                    // The subject uses pt-BR currency text such as "R$ 1.234,50". The metadata
                    // below uses invariant culture, giving "1234.5", so receivers can parse it.
                    var assuntoNota = $"[NFS-e {tipoTxt}] {empresa.Documento} — nº {nota.NumeroNFSe} — {nota.ValorServico.ToString("C", CultureInfo.GetCultureInfo("pt-BR"))}";
                    var corpoNota = $"NFS-e {tipoTxt} de {empresa.RazaoSocial}\nChave: {nota.ChaveAcesso}\nPrestador: {nota.PrestadorNome} ({nota.PrestadorDocumento})\n"
                        + $"Tomador: {nota.TomadorNome} ({nota.TomadorDocumento})\nCompetência: {nota.Competencia:MM/yyyy}\nSituação: {nota.Situacao}\n"
                        + (nota.PossuiRetencao ? $"ATENÇÃO: retenções na fonte de {nota.TotalRetido.ToString("C", CultureInfo.GetCultureInfo("pt-BR"))}.\n" : string.Empty);
                    metadados["numero"] = nota.NumeroNFSe;
                    metadados["situacao"] = nota.Situacao.ToString();
                    metadados["valorServico"] = nota.ValorServico.ToString(CultureInfo.InvariantCulture);
                    metadados["totalRetido"] = nota.TotalRetido.ToString(CultureInfo.InvariantCulture);
                    metadados["prestador"] = nota.PrestadorDocumento;
                    metadados["tomador"] = nota.TomadorDocumento;
                    return new PacoteEntrega(empresa, item, arquivos, assuntoNota, corpoNota, metadados);
                }
            case TipoItemMalote.EventoNota:
                {
                    var evento = await db.EventosFiscais.SingleAsync(e => e.Id == item.ReferenciaId, ct).ConfigureAwait(false);
                    if (!_armazenamento.Existe(evento.CaminhoXml)) throw new EntregaPermanenteException("XML do evento não encontrado no armazenamento local.");
                    AdicionarSeExiste(evento.CaminhoXml, "application/xml");
                    var assuntoEvt = $"[Evento NFS-e] {empresa.Documento} — {evento.Tipo} — {evento.ChaveAcesso}";
                    var corpoEvt = $"Evento {evento.Tipo} ({(int)evento.Tipo}) registrado para a NFS-e {evento.ChaveAcesso}.\nMotivo: {evento.Motivo}";
                    // The event type is stored as its numeric code, while the subject and body
                    // show its name.
                    metadados["tipoEvento"] = ((int)evento.Tipo).ToString(CultureInfo.InvariantCulture);
                    return new PacoteEntrega(empresa, item, arquivos, assuntoEvt, corpoEvt, metadados);
                }
            case TipoItemMalote.ResumoCompetencia:
                {
                    // Competencia must be set for summary and bundle items; a null here throws
                    // InvalidOperationException, which the caller records as a temporary failure.
                    var (excel, csv) = await _resumos.GerarAsync(db, empresa, item.Competencia!.Value, ct).ConfigureAwait(false);
                    AdicionarSeExiste(excel, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                    AdicionarSeExiste(csv, "text/csv");
                    var assuntoRes = $"[Resumo NFS-e] {empresa.Documento} — competência {item.Competencia:MM/yyyy}";
                    var corpoRes = $"Resumo consolidado de NFS-e emitidas e tomadas de {empresa.RazaoSocial}, competência {item.Competencia:MM/yyyy}.";
                    return new PacoteEntrega(empresa, item, arquivos, assuntoRes, corpoRes, metadados);
                }
            case TipoItemMalote.MaloteMensal:
                {
                    var comp = item.Competencia!.Value;
                    // The summary files are generated first and the returned paths are discarded,
                    // so they exist on disk before the zips are built.
                    await _resumos.GerarAsync(db, empresa, comp, ct).ConfigureAwait(false);
                    // Each zip is capped at the limit divided by 1.4, leaving room for base64
                    // growth, with a 1 MiB floor. A 25,000,000-byte e-mail limit gives parts of up
                    // to 17,857,142 bytes.
                    var zips = _resumos.GerarZips(empresa, comp, _caminhos.PastaTemporaria, Math.Max(1024 * 1024, (long)(limiteBytes / 1.4))); // margem para a codificação base64
                    // Zips live in the temporary folder and are deleted once the item finishes,
                    // unlike the stored XML and PDF files.
                    temporarios.AddRange(zips);
                    var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, comp, CategoriaDocumento.Resumos);
                    // A single zip is named Malote_{document}_{yyyy-MM}.zip. When there are
                    // several, "_parte1", "_parte2" and so on are added in list order.
                    arquivos.AddRange(zips.Select((z, i) => new ArquivoEntrega(z, Path.Combine(pasta, $"Malote_{empresa.Documento}_{comp:yyyy-MM}{(zips.Count > 1 ? $"_parte{i + 1}" : "")}.zip"), "application/zip")));
                    var assuntoMal = $"[Malote NFS-e] {empresa.Documento} — {empresa.RazaoSocial} — {comp:MM/yyyy}";
                    var corpoMal = $"Malote digital de {empresa.RazaoSocial} ({empresa.Documento}), competência {comp:MM/yyyy}.\n"
                        + "Conteúdo: XMLs e DANFSe das notas emitidas e tomadas, XMLs de eventos e planilha resumo (Excel/CSV).";
                    return new PacoteEntrega(empresa, item, arquivos, assuntoMal, corpoMal, metadados);
                }
            default:
                throw new EntregaPermanenteException($"Tipo de item {item.TipoItem} desconhecido.");
        }
    }

    /// <summary>
    /// Runs as a direct set-based UPDATE that bypasses change tracking. Summary and bundle items
    /// have no source row, so no case matches them and nothing is written.
    /// </summary>
    private static async Task MarcarOrigemEnviadaAsync(EmissorDbContext db, AccountingSyncQueueItem item, DateTime agora, CancellationToken ct)
    {
        switch (item.TipoItem)
        {
            case TipoItemMalote.NotaEmitida:
                await db.NotasEmitidas.Where(n => n.Id == item.ReferenciaId).ExecuteUpdateAsync(s => s.SetProperty(n => n.EnviadoEscritorioEmUtc, agora), ct).ConfigureAwait(false);
                break;
            case TipoItemMalote.NotaTomada:
                await db.NotasTomadas.Where(n => n.Id == item.ReferenciaId).ExecuteUpdateAsync(s => s.SetProperty(n => n.EnviadoEscritorioEmUtc, agora), ct).ConfigureAwait(false);
                break;
            case TipoItemMalote.EventoNota:
                await db.EventosFiscais.Where(n => n.Id == item.ReferenciaId).ExecuteUpdateAsync(s => s.SetProperty(n => n.EnviadoEscritorioEmUtc, agora), ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Cria os itens periódicos: malote da semana ISO (e-mail semanal) e, a partir do dia 3, malote ou resumo do mês anterior.</summary>
    public async Task AgendarPeriodicosAsync(CancellationToken ct)
    {
        // Dates are taken in Brasília local time, so the month and day rollover follow local
        // midnight rather than UTC.
        var hoje = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(_relogio.UtcAgora, Brasilia));
        var mesAtual = new DateOnly(hoje.Year, hoje.Month, 1);
        var anterior = mesAtual.AddMonths(-1);
        // Uses the ISO week-based year, so a day in week 1 that still falls in the previous
        // calendar year gets the following year's number. Week numbers are zero-padded, e.g.
        // "W{year}-05".
        var semana = $"W{ISOWeek.GetYear(hoje.ToDateTime(TimeOnly.MinValue))}-{ISOWeek.GetWeekOfYear(hoje.ToDateTime(TimeOnly.MinValue)):D2}";

        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var empresas = await db.Empresas.Where(e => e.Ativa).Select(e => e.Id).ToListAsync(ct).ConfigureAwait(false);
        foreach (var empresaId in empresas)
        {
            var canaisAtivos = await MaloteEnfileirador.CanaisAtivosAsync(db, empresaId, ct).ConfigureAwait(false);
            foreach (var canal in canaisAtivos)
            {
                // O modo de malote só se aplica ao canal e-mail.
                var modoMalote = canal.Canal == CanalEntrega.Email ? canal.ModoEmail : null;
                // In weekly mode the current month's bundle is enqueued under the week tag, so
                // each ISO week gets its own period key.
                if (modoMalote == ModoEnvioEmail.EmailMaloteSemanal)
                    await MaloteEnfileirador.EnfileirarPeriodoAsync(db, empresaId, canal.Canal, TipoItemMalote.MaloteMensal, mesAtual, semana, ct).ConfigureAwait(false);
                if (hoje.Day >= DiaMaloteMensal)
                {
                    // Mês anterior: malote completo nos modos de malote do e-mail; nos demais, só o resumo.
                    var tipo = (modoMalote is ModoEnvioEmail.EmailMaloteSemanal or ModoEnvioEmail.EmailMaloteMensal)
                        ? TipoItemMalote.MaloteMensal : TipoItemMalote.ResumoCompetencia;
                    // The previous month is keyed with the fixed tag "M". This branch runs on
                    // every pass from day 3 onward.
                    await MaloteEnfileirador.EnfileirarPeriodoAsync(db, empresaId, canal.Canal, tipo, anterior, "M", ct).ConfigureAwait(false);
                }
            }
        }
        // One save covers every company and channel, so items enqueued here are committed together
        // at the end.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlisted channels fall back to the enum member's name.
    /// </summary>
    private static string NomeCanal(CanalEntrega c) => c switch
    {
        CanalEntrega.Email => "e-mail",
        CanalEntrega.Nuvem => "pasta na nuvem",
        CanalEntrega.Webhook => "API do escritório",
        _ => c.ToString()
    };

    private static TimeZoneInfo ObterFuso()
    {
        // Looked up by its Windows ID. If it is not found, the fallback is a fixed UTC−3 zone with
        // no daylight-saving rules.
        try { return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "BRT", "BRT"); }
    }
}
