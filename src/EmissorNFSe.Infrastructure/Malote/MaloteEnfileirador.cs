/*
 * Turns fiscal documents into accounting sync queue rows, one per enabled delivery channel. Each
 * row has an idempotency key built from its fields, so repeating a call adds no duplicates.
 * CanaisAtivosAsync decides which channels apply to a company, EnfileirarDocumentoAsync expands
 * one document into per-channel rows, and EnfileirarPendentesAsync sweeps active companies for
 * unsent issued notes, received notes and fiscal events and passes each through it.
 * EnfileirarPeriodoAsync queues a single period-level row instead. Every path adds rows through
 * AdicionarSeNovoAsync without saving; only EnfileirarPendentesAsync calls SaveChangesAsync, so
 * other callers must save the context themselves.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>Enfileiramento por documento (1 linha por canal × item), com chave idempotente.</summary>
public static class MaloteEnfileirador
{
    /// <summary>
    /// Loads the company's rows and the global rows (null EmpresaId), then keeps one per channel,
    /// preferring the company's own. Habilitado is checked only after that choice, so a disabled
    /// company row hides an enabled global row for the same channel.
    /// </summary>
    public static async Task<IReadOnlyList<CanalEntregaConfig>> CanaisAtivosAsync(
        EmissorDbContext db,
        Guid empresaId,
        CancellationToken ct = default)
    {
        var linhas = await db.CanaisEntrega.Where(c => c.EmpresaId == empresaId || c.EmpresaId == null)
            .ToListAsync(ct).ConfigureAwait(false);

        // Por canal: fica a regra da empresa, com fallback global.
        return linhas
            .GroupBy(c => c.Canal)
            .Select(g => g.FirstOrDefault(c => c.EmpresaId == empresaId) ?? g.First())
            .Where(c => c.Habilitado)
            .ToList();
    }

    /// <summary>
    /// Returns how many rows were added to the context; nothing is saved here.
    /// </summary>
    public static async Task<int> EnfileirarDocumentoAsync(
        EmissorDbContext db,
        Guid empresaId,
        TipoItemMalote tipo,
        Guid referenciaId,
        string? chaveAcesso,
        DateOnly competencia,
        string? hashConteudo,
        CancellationToken ct = default)
    {
        // Only per-document types are accepted here; summary and package types are keyed by month
        // and need EnfileirarPeriodoAsync.
        if (tipo is not (TipoItemMalote.NotaEmitida or TipoItemMalote.NotaTomada or TipoItemMalote.EventoNota))
            throw new ArgumentOutOfRangeException(nameof(tipo), tipo,
                "Use EnfileirarPeriodoAsync para resumo/ZIP.");

        var criados = 0;
        var canais = await CanaisAtivosAsync(db, empresaId, ct).ConfigureAwait(false);
        foreach (var c in canais)
        {
            // Email channels in weekly or monthly package mode get no per-document entry. They are
            // queued through EnfileirarPeriodoAsync instead.
            if (c.Canal == CanalEntrega.Email && c.ModoEmail is (ModoEnvioEmail.EmailMaloteSemanal or ModoEnvioEmail.EmailMaloteMensal))
                continue;

            // The key falls back to the record id when there is no access key, and it ends with
            // the first 16 characters of the content hash, or "0" without one. A document whose
            // XML hash changes gets a new key and is queued again.
            var chave = $"{c.Canal}:{tipo}:{empresaId:N}:{chaveAcesso ?? referenciaId.ToString("N")}:{Curto(hashConteudo)}";
            var item = new AccountingSyncQueueItem
            {
                EmpresaId = empresaId,
                Canal = c.Canal,
                TipoItem = tipo,
                ReferenciaId = referenciaId,
                ChaveAcesso = chaveAcesso,
                Competencia = competencia,
                ChaveIdempotencia = chave,
            };
            // A row counts only when its key is new both in the context and in the database.
            if (await AdicionarSeNovoAsync(db, item, ct).ConfigureAwait(false))
                criados++;
        }
        return criados;
    }

    /// <summary>
    /// Varredura de notas/eventos com XML e ainda não enviados ao escritório,
    /// enfileirando o documento para cada canal ativo. Idempotente por chave.
    /// </summary>
    public static async Task<int> EnfileirarPendentesAsync(
        EmissorDbContext db,
        int limite = 500,
        CancellationToken ct = default)
    {
        var criados = 0;
        var empresas = await db.Empresas.AsNoTracking()
            .Where(e => e.Ativa)
            .Select(e => e.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        foreach (var empresaId in empresas)
        {
            var canais = await CanaisAtivosAsync(db, empresaId, ct).ConfigureAwait(false);
            // A company with no enabled channel is skipped before any document query runs.
            if (canais.Count == 0)
                continue;

            // NFS-e EMITIDA
            var emit = await db.NotasEmitidas.AsNoTracking()
                .Where(n => n.EmpresaId == empresaId
                    && n.EnviadoEscritorioEmUtc == null
                    && n.ChaveAcesso != null && n.CaminhoXml != null)
                .Select(n => new { n.Id, n.ChaveAcesso, n.Competencia, n.HashXmlSha256 })
                .Take(limite).ToListAsync(ct).ConfigureAwait(false);
            // limite caps each document kind per company, so one company can feed up to three
            // times limite documents into a sweep. These documents are not marked as sent here, so
            // a later sweep finds them again; only their keys keep them from being queued twice.
            foreach (var n in emit)
                criados += await EnfileirarDocumentoAsync(db, empresaId, TipoItemMalote.NotaEmitida, n.Id,
                        n.ChaveAcesso, n.Competencia, n.HashXmlSha256, ct).ConfigureAwait(false);

            // TOMADA
            var tom = await db.NotasTomadas.AsNoTracking()
                .Where(n => n.EmpresaId == empresaId
                    && n.EnviadoEscritorioEmUtc == null
                    && n.CaminhoXml != null)
                .Select(n => new { n.Id, n.ChaveAcesso, n.Competencia, n.HashXmlSha256 })
                .Take(limite).ToListAsync(ct).ConfigureAwait(false);
            // Received notes need no access key, so their keys may use the record id instead.
            foreach (var n in tom)
                criados += await EnfileirarDocumentoAsync(db, empresaId, TipoItemMalote.NotaTomada, n.Id,
                        n.ChaveAcesso, n.Competencia, n.HashXmlSha256, ct).ConfigureAwait(false);

            // EVENTO FISCAL — competência da nota relacionada; se ausente, do mês do evento
            var evs = await db.EventosFiscais.AsNoTracking()
                .Where(ev => ev.EmpresaId == empresaId
                    && ev.EnviadoEscritorioEmUtc == null && ev.CaminhoXml != null)
                .GroupJoin(db.NotasEmitidas.AsNoTracking(), ev => ev.ChaveAcesso, nt => nt.ChaveAcesso, (ev, ne) => new { ev, ne })
                .SelectMany(h => h.ne.DefaultIfEmpty(), (h, nt) => new
                {
                    h.ev.Id, h.ev.ChaveAcesso, h.ev.HashXmlSha256,
                    Competencia = (DateOnly?)nt.Competencia,
                    h.ev.DataHoraEventoUtc,
                })
                .Take(limite).ToListAsync(ct).ConfigureAwait(false);
            foreach (var ev in evs)
            {
                var dia = ev.Competencia
                          ?? DateOnly.FromDateTime(ev.DataHoraEventoUtc ?? DateTime.UtcNow);
                criados += await EnfileirarDocumentoAsync(db, empresaId, TipoItemMalote.EventoNota, ev.Id,
                        ev.ChaveAcesso, new DateOnly(dia.Year, dia.Month, 1), ev.HashXmlSha256, ct)
                    .ConfigureAwait(false);
            }
        }

        // All rows from the sweep are saved in one call, and the call is skipped when none were
        // added.
        if (criados > 0)
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return criados;
    }

    public static Task<bool> EnfileirarPeriodoAsync(
        EmissorDbContext db,
        Guid empresaId,
        CanalEntrega canal,
        TipoItemMalote tipo,
        DateOnly competencia,
        string periodo,
        CancellationToken ct = default)
    {
        // Only the summary and monthly package types are allowed here.
        if (tipo is not (TipoItemMalote.ResumoCompetencia or TipoItemMalote.MaloteMensal))
            throw new ArgumentOutOfRangeException(nameof(tipo), tipo, null);

        // Invariant culture keeps the month text in the key the same whatever the thread culture.
        // periodo is appended so that several packages in one month get separate keys.
        var mes = competencia.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        var chave = $"{canal}:{tipo}:{empresaId:N}:{mes}:{periodo}";
        return AdicionarSeNovoAsync(db, new AccountingSyncQueueItem
        {
            EmpresaId = empresaId,
            Canal = canal,
            TipoItem = tipo,
            Competencia = new DateOnly(competencia.Year, competencia.Month, 1),
            ChaveIdempotencia = chave,
        }, ct);
    }

    /// <summary>
    /// Checks the change tracker first because AnyAsync sees only saved rows. Without that check,
    /// two calls in the same unsaved sweep could add the same key twice.
    /// </summary>
    private static async Task<bool> AdicionarSeNovoAsync(
        EmissorDbContext db,
        AccountingSyncQueueItem item,
        CancellationToken ct)
    {
        // Já rastreado nesta instância/contexto?
        var existe = db.AccountingSyncQueue.Local.Any(i => i.ChaveIdempotencia == item.ChaveIdempotencia);
        if (!existe)
            existe = await db.AccountingSyncQueue.AnyAsync(i => i.ChaveIdempotencia == item.ChaveIdempotencia, ct)
                .ConfigureAwait(false);
        if (existe)
            return false;

        db.AccountingSyncQueue.Add(item);
        return true;
    }

    /// <summary>
    /// Shortens the hash for the key: null or empty becomes "0", and shorter hashes are kept whole.
    /// </summary>
    private static string Curto(string? hash) =>
        string.IsNullOrEmpty(hash) ? "0" : hash[..Math.Min(16, hash.Length)];
}
