/*
 * Pulls each active company's documents from the national distribution service by NSU, then
 * records them and does follow-up work. For each NSU control, VarrerNsuAsync fetches pages and
 * hands each document to ProcessarDocumentoAsync. That method classifies the XML and sends it to
 * RegistrarEventoAsync for events or to GravarNotaAsync for issued or received notes. Both save
 * the XML to storage, apply event effects through AplicarEfeito and queue the item for the malote.
 * After the scan, notes get missing or outdated PDFs, and recent notes are checked for new events.
 * A single context per company is shared by all these steps, so lookups check its Local set to
 * find entities added earlier in the same run but not yet saved.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.FiscalEngine.Xml;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.Infrastructure.Adn;

/// <summary>
/// Sincroniza os documentos de cada empresa com o Ambiente de Dados Nacional: varre o
/// DistribuicaoDFe por NSU, grava os XMLs e arquiva na pasta da competencia.
/// </summary>
public sealed class SincronizacaoAdnService
{
    /// <summary>
    /// Caps the pages fetched per control in one cycle; if the service still reports more documents
    /// after 20 pages, the loop stops and the next cycle resumes from the stored UltimoNsu.
    /// </summary>
    public const int MaximoPaginasPorCiclo = 20;
    /// <summary>
    /// Applied separately to pending issued notes, pending received notes and notes whose PDF is
    /// revisited, so one cycle can generate up to 60 PDFs.
    /// </summary>
    public const int MaximoPdfsPorCiclo = 20;
    /// <summary>
    /// Each note type contributes up to 10 candidates, and the merged list is cut to 10 again, so
    /// one cycle makes at most 10 event queries.
    /// </summary>
    public const int MaximoVerificacoesEventosPorCiclo = 10;

    /// <summary>
    /// Every public entry point creates its own context from this factory; the private steps
    /// receive the per-company context instead of creating one.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly INfseNacionalGateway _gateway;
    private readonly ICertificadoService _certificados;
    private readonly ArmazenamentoDocumentos _armazenamento;
    private readonly FiscalEngineOptions _opcoes;
    private readonly IRelogio _relogio;
    private readonly ILogger<SincronizacaoAdnService> _log;

    public SincronizacaoAdnService(
        IDbContextFactory<EmissorDbContext> fabrica,
        INfseNacionalGateway gateway,
        ICertificadoService certificados,
        ArmazenamentoDocumentos armazenamento,
        FiscalEngineOptions opcoes,
        IRelogio relogio,
        ILogger<SincronizacaoAdnService> log)
    {
        _fabrica = fabrica;
        _gateway = gateway;
        _certificados = certificados;
        _armazenamento = armazenamento;
        _opcoes = opcoes;
        _relogio = relogio;
        _log = log;
    }

    /// <summary>Sincroniza todas as empresas ativas, isolando falhas entre elas.</summary>
    public async Task<IReadOnlyList<ResultadoSincronizacao>> SincronizarTodasAsync(
        bool forcar, CancellationToken ct)
    {
        // The company ids are read with a short-lived context that is disposed before the loop, so
        // each company runs on its own fresh context.
        List<Guid> ids;
        await using (var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            ids = await db.Empresas.Where(e => e.Ativa).Select(e => e.Id).ToListAsync(ct)
                .ConfigureAwait(false);
        }

        var resultados = new List<ResultadoSincronizacao>();
        foreach (var id in ids)
        {
            // The exception filter turns any failure into an Erro result with zero counts and lets
            // the loop continue with the next company; when cancellation was requested the
            // exception is not caught and ends the whole run.
            try
            {
                resultados.Add(await SincronizarEmpresaAsync(id, forcar, ct).ConfigureAwait(false));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogError(ex, "Falha ao sincronizar empresa {Empresa}", id);
                resultados.Add(new ResultadoSincronizacao(id, StatusSincronizacao.Erro, 0, 0, 0, 0,
                    ex.Message));
            }
        }
        return resultados;
    }

    /// <summary>Sincroniza uma empresa, em modo automatico ou manual.</summary>
    public async Task<ResultadoSincronizacao> SincronizarEmpresaAsync(
        Guid empresaId, bool forcar, CancellationToken ct)
    {
        // This context tracks every entity touched for the company until the method returns,
        // including those added by the document and PDF steps.
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var empresa = await db.Empresas.SingleAsync(e => e.Id == empresaId, ct).ConfigureAwait(false);
        var agora = _relogio.UtcAgora;

        // Among the company's Principal certificates, the one valid the longest is used; none
        // yields null, which is handled below as NaoEncontrado.
        var cert = await db.Certificados
            .Where(c => c.EmpresaId == empresaId && c.Principal)
            .OrderByDescending(c => c.ValidoAteUtc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        var controles = await db.ControlesNsu
            .Where(c => c.EmpresaId == empresaId && c.Ambiente == empresa.Ambiente)
            .ToListAsync(ct).ConfigureAwait(false);
        // On the first run for this company and environment, a control is created for the
        // company's own document; it is only persisted by the next SaveChangesAsync, in the
        // certificate branch or in VarrerNsuAsync.
        if (controles.Count == 0)
        {
            var novo = new ControleNsu
            {
                EmpresaId = empresaId,
                DocumentoConsultado = empresa.Documento,
                Ambiente = empresa.Ambiente
            };
            db.ControlesNsu.Add(novo);
            controles.Add(novo);
        }

        var disponibilidade = cert is null
            ? DisponibilidadeCertificado.NaoEncontrado
            : _certificados.VerificarDisponibilidade(cert);

        // Without a usable certificate no service call is made: every control is marked, retried
        // after a fixed 15 minutes, and the PDF and event steps are skipped too.
        if (disponibilidade != DisponibilidadeCertificado.Disponivel)
        {
            // Desconectado and Vencido get their own messages; every other non-available value,
            // including NaoEncontrado, falls to the generic one.
            var motivoCert = disponibilidade switch
            {
                DisponibilidadeCertificado.Desconectado =>
                    "Certificado A3 desconectado: conecte o token para retomar a captura.",
                DisponibilidadeCertificado.Vencido => "Certificado digital vencido.",
                _ => "Certificado digital não encontrado."
            };
            foreach (var ctl in controles)
            {
                ctl.UltimoStatus = StatusSincronizacao.CertificadoIndisponivel;
                ctl.UltimoErro = motivoCert;
                ctl.UltimaConsultaUtc = agora;
                ctl.ProximaConsultaPermitidaUtc = agora.AddMinutes(15);
            }
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return new ResultadoSincronizacao(empresaId, StatusSincronizacao.CertificadoIndisponivel,
                0, 0, 0, 0, motivoCert);
        }

        // The null-forgiving operator holds because a null certificate maps to NaoEncontrado and
        // returns above.
        var contexto = new ContextoFiscal(empresa, cert!, empresa.Ambiente);
        var cont = new Contadores();
        var statusGeral = StatusSincronizacao.SemNovosDocumentos;
        string? ultimoErro = null;

        foreach (var controle in controles)
        {
            // A manual run (forcar) ignores the schedule; an automatic run skips controls whose
            // next allowed time is still in the future.
            if (!forcar && controle.ProximaConsultaPermitidaUtc > agora)
                continue;

            var (status, erro) = await VarrerNsuAsync(db, empresa, controle, contexto, cont, ct)
                .ConfigureAwait(false);
            // An error or daily-limit block from any control becomes the overall result with its
            // message. A later success does not replace an Erro or a daily-limit block.
            if (status is StatusSincronizacao.Erro or StatusSincronizacao.BloqueadoPorLimiteDiario)
            {
                statusGeral = status;
                ultimoErro = erro;
            }
            else if (status == StatusSincronizacao.Sucesso
                     && statusGeral is not (StatusSincronizacao.Erro or StatusSincronizacao.BloqueadoPorLimiteDiario))
            {
                statusGeral = status;
            }
        }

        // PDFs are built from local files and run even after a failure, but event checks call the
        // service and are skipped when a control hit the daily limit.
        var pdfsGerados = await BaixarPdfsPendentesAsync(db, empresa, contexto, ct).ConfigureAwait(false);
        if (statusGeral != StatusSincronizacao.BloqueadoPorLimiteDiario)
            await VerificarEventosAsync(db, empresa, contexto, cont, ct).ConfigureAwait(false);

        return new ResultadoSincronizacao(empresaId, statusGeral, cont.Emitidas, cont.Tomadas,
            cont.Eventos, pdfsGerados, ultimoErro);
    }

    /// <summary>
    /// Scans one control page by page, persisting progress after each page; returns the control's
    /// final status and the full error message, which is null unless the call failed.
    /// </summary>
    private async Task<(StatusSincronizacao Status, string? ErroParaGravar)> VarrerNsuAsync(
        EmissorDbContext db, Empresa empresa, ControleNsu controle,
        ContextoFiscal contexto, Contadores cont, CancellationToken ct)
    {
        // Remembers that an earlier page brought documents, so a final empty page still reports
        // Sucesso instead of SemNovosDocumentos.
        var recebeu = false;
        for (var pagina = 0; pagina < MaximoPaginasPorCiclo; pagina++)
        {
            var r = await _gateway.DistribuirPorNsuAsync(contexto, controle.UltimoNsu,
                controle.DocumentoConsultado, ct).ConfigureAwait(false);

            var agora = _relogio.UtcAgora;
            controle.UltimaConsultaUtc = agora;

            if (!r.Sucesso || r.Valor is null)
            {
                var msg = string.Join(" | ", r.Mensagens.Select(m => $"{m.Codigo}: {m.Descricao}"));
                // A daily-limit block waits the time suggested by the service, or one hour, and
                // does not count as a consecutive failure.
                if (r.Falha == TipoFalhaFiscal.LimiteDiarioAtingido)
                {
                    controle.UltimoStatus = StatusSincronizacao.BloqueadoPorLimiteDiario;
                    controle.ProximaConsultaPermitidaUtc =
                        agora + (r.AguardarAntesDeRetentar ?? TimeSpan.FromHours(1));
                }
                else
                {
                    controle.UltimoStatus = StatusSincronizacao.Erro;
                    controle.FalhasConsecutivas++;
                    // Exponential backoff in minutes: 5 × 2^(failures−1), capped at 360. The first
                    // failure waits 5, the second 10, the fourth 40, the seventh 320, and from the
                    // eighth onward 360.
                    var espera = Math.Min(5 * Math.Pow(2, controle.FalhasConsecutivas - 1), 360);
                    controle.ProximaConsultaPermitidaUtc = agora.AddMinutes(espera);
                }
                // Only the stored copy is truncated to 2000 characters; the returned message stays
                // whole.
                controle.UltimoErro = msg.Length > 2000 ? msg[..2000] : msg;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                return (controle.UltimoStatus, msg);
            }

            // One transaction per page commits the page's documents together with the advanced
            // NSU, so the NSU is never saved past documents whose records were lost; files already
            // written to storage are not rolled back.
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var doc in r.Valor.Documentos)
                await ProcessarDocumentoAsync(db, empresa, controle, doc, cont, ct).ConfigureAwait(false);

            // Math.Max keeps the NSU from moving backward if a page reports a lower maximum.
            controle.UltimoNsu = Math.Max(controle.UltimoNsu, r.Valor.MaiorNsuRecebido);
            controle.DocumentosRecebidosTotal += r.Valor.Documentos.Count;
            controle.FalhasConsecutivas = 0;
            controle.UltimoErro = null;
            controle.UltimoSucessoUtc = agora;
            controle.UltimoStatus = r.Valor.Documentos.Count > 0 || recebeu
                ? StatusSincronizacao.Sucesso
                : StatusSincronizacao.SemNovosDocumentos;
            // When the service reports more documents, the control may be queried again at once;
            // otherwise it waits the configured minimum interval.
            controle.ProximaConsultaPermitidaUtc = r.Valor.HaMaisDocumentos
                ? agora
                : agora + _opcoes.IntervaloMinimoDistribuicao;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            recebeu |= r.Valor.Documentos.Count > 0;
            if (!r.Valor.HaMaisDocumentos) break;
            // The pause between pages is skipped after the last page; cancellation during it
            // throws out of the scan.
            await Task.Delay(_opcoes.PausaEntrePaginasDistribuicao, ct).ConfigureAwait(false);
        }
        // Reached after the last page or after the page cap; no error message is returned on this
        // path.
        return (controle.UltimoStatus, null);
    }

    /// <summary>
    /// Documents whose XML cannot be read are saved under NaoReconhecidos, named by NSU, and
    /// audited without being counted. Readable ones are routed as event, issued note or received
    /// note, or silently ignored when no company document matches.
    /// </summary>
    internal async Task ProcessarDocumentoAsync(
        EmissorDbContext db, Empresa empresa, ControleNsu controle,
        DocumentoDistribuido doc, Contadores cont, CancellationToken ct)
    {
        NfseLida lida;
        try
        {
            lida = NfseXmlReader.Ler(doc.Xml);
        }
        catch (XmlNaoReconhecidoException ex)
        {
            var caminho = await _armazenamento.SalvarTextoAsync(
                Path.Combine(empresa.NomePastaMalote(), "NaoReconhecidos"),
                $"NSU_{doc.Nsu}.xml", doc.Xml, ct).ConfigureAwait(false);
            db.Auditoria.Add(new RegistroAuditoria
            {
                EmpresaId = empresa.Id,
                Categoria = "ADN",
                Acao = "DocumentoNaoReconhecido",
                Descricao = $"NSU {doc.Nsu}: {ex.Message}",
                Referencia = doc.ChaveAcesso
            });
            return;
        }

        if (lida.Tipo == TipoDocumentoXml.Evento)
        {
            // Fields missing from the XML fall back to the distribution metadata; a missing
            // sequence number defaults to 1.
            await RegistrarEventoAsync(db, empresa, doc.ChaveAcesso ?? lida.ChaveAcesso,
                lida.TipoEvento ?? doc.TipoEvento, lida.NumeroSequencialEvento ?? 1,
                lida.DataEmissaoUtc ?? doc.DataHoraGeracaoUtc, lida.MotivoEvento,
                doc.Nsu, doc.Xml, cont, ct).ConfigureAwait(false);
            return;
        }

        // Holds the company document and the consulted document; when they are equal, the set has
        // a single entry.
        var cnpjs = new HashSet<string>(StringComparer.Ordinal) { empresa.Documento, controle.DocumentoConsultado };
        // Competence comes from the XML, else from the emission date, else from now, and is then
        // moved to day 1 of its month, so day 17 of a month becomes day 1 of that month.
        var competencia = lida.Competencia
            ?? DateOnly.FromDateTime(lida.DataEmissaoUtc ?? _relogio.UtcAgora);
        competencia = new DateOnly(competencia.Year, competencia.Month, 1);

        var chave = lida.ChaveAcesso ?? doc.ChaveAcesso;
        // A document with no access key in the XML or the metadata is not recorded.
        if (chave is null) return;

        var emitente = lida.Emitente ?? lida.Prestador;
        // The issuer is checked before the taker, so a note where the company is both issuer and
        // taker is recorded only as issued.
        if (emitente?.Documento is { } cnpjEmitente && cnpjs.Contains(cnpjEmitente))
        {
            // The Local lookup finds notes added earlier in the same page; the database lookup
            // also matches by IdDps, so a stored record with the same DPS id but another or
            // missing key is updated instead of duplicated.
            var existente = db.NotasEmitidas.Local.FirstOrDefault(
                          n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave)
                      ?? await db.NotasEmitidas.FirstOrDefaultAsync(
                            n => n.EmpresaId == empresa.Id
                                 && (n.ChaveAcesso == chave
                                     || (lida.IdDps != null && n.IdDps == lida.IdDps)),
                            ct).ConfigureAwait(false);

            if (await GravarNotaAsync(db, empresa, existente, () => new NotaEmitida
            {
                EmpresaId = empresa.Id,
                Origem = OrigemDocumento.SincronizadoAdn,
                Nsu = doc.Nsu
            }, n => db.NotasEmitidas.Add(n), lida, chave, competencia,
                CategoriaDocumento.Emitidas, TipoItemMalote.NotaEmitida, doc.Xml, ct).ConfigureAwait(false))
                cont.Emitidas++;
            return;
        }

        // Tomador wins over Intermediario when both match; a note where the company plays neither
        // role is dropped.
        var papel = lida.Tomador?.Documento is { } cnpjTomador && cnpjs.Contains(cnpjTomador)
            ? PapelRecebimento.Tomador
            : lida.Intermediario?.Documento is { } cnpjInt && cnpjs.Contains(cnpjInt)
                ? PapelRecebimento.Intermediario
                : (PapelRecebimento?)null;
        if (papel is null) return;

        var tomada = db.NotasTomadas.Local.FirstOrDefault(
                         n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave)
                     ?? await db.NotasTomadas.FirstOrDefaultAsync(
                           n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave, ct)
                         .ConfigureAwait(false);

        if (await GravarNotaAsync(db, empresa, tomada, () => new NotaTomada
        {
            EmpresaId = empresa.Id,
            Origem = OrigemDocumento.SincronizadoAdn,
            Nsu = doc.Nsu,
            Papel = papel.Value
        }, n => db.NotasTomadas.Add(n), lida, chave, competencia,
            CategoriaDocumento.Tomadas, TipoItemMalote.NotaTomada, doc.Xml, ct).ConfigureAwait(false))
            cont.Tomadas++;
    }

    /// <summary>
    /// Returns false without touching anything when the stored XML hash matches; otherwise saves
    /// the file, fills or creates the note, re-applies stored events and queues it, returning true
    /// so the caller counts it.
    /// </summary>
    private async Task<bool> GravarNotaAsync<T>(
        EmissorDbContext db, Empresa empresa, T? existente, Func<T> criar, Action<T> adicionar,
        NfseLida lida, string chave, DateOnly competencia, CategoriaDocumento categoria,
        TipoItemMalote tipoMalote, string xml, CancellationToken ct) where T : NotaFiscalBase
    {
        var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, competencia, categoria);
        // SHA-256 over the UTF-8 bytes, as uppercase hex; this is the value compared against the
        // stored HashXmlSha256.
        var hashXml = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));

        if (existente is not null && existente.HashXmlSha256 == hashXml)
            return false;

        var caminhoXml = (await _armazenamento.SalvarTextoAsync(
            pasta, ArmazenamentoDocumentos.NomeArquivoNota(chave, "xml"), xml, ct)
            .ConfigureAwait(false)).Caminho;

        // An existing note is filled in place; only a new one goes through the add delegate, so
        // the context does not track it twice.
        var nota = existente ?? criar();
        NotaFiscalPreenchimento.Preencher(nota, lida, competencia);
        nota.CaminhoXml = caminhoXml;
        nota.HashXmlSha256 = hashXml;
        if (existente is null) adicionar(nota);

        // Events for this key that were recorded before the note arrived, saved or still pending
        // in Local, are applied in order of event time so the latest one decides the situation.
        var eventos = await db.EventosFiscais.Where(e =>
            e.EmpresaId == empresa.Id && e.ChaveAcesso == chave).ToListAsync(ct).ConfigureAwait(false);
        foreach (var e in eventos.Union(db.EventosFiscais.Local.Where(e =>
                     e.EmpresaId == empresa.Id && e.ChaveAcesso == chave)).OrderBy(e => e.DataHoraEventoUtc))
            AplicarEfeito(nota, e);

        await MaloteEnfileirador.EnfileirarDocumentoAsync(db, empresa.Id, tipoMalote,
            nota.Id, chave, competencia, hashXml, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records an event once per company, key, type and sequence number, checked in Local and in
    /// the database; an event without key or type is ignored.
    /// </summary>
    private async Task RegistrarEventoAsync(
        EmissorDbContext db, Empresa empresa, string? chave, TipoEventoFiscal? tipo, int seq,
        DateTime? quando, string? motivo, long? nsu, string xml, Contadores cont, CancellationToken ct)
    {
        if (chave is null || tipo is null) return;

        if (db.EventosFiscais.Local.Any(e => e.EmpresaId == empresa.Id && e.ChaveAcesso == chave
                    && e.Tipo == tipo && e.NumeroSequencial == seq)
            || await db.EventosFiscais.AnyAsync(e => e.EmpresaId == empresa.Id && e.ChaveAcesso == chave
                    && e.Tipo == tipo && e.NumeroSequencial == seq, ct).ConfigureAwait(false))
            return;

        // Both an issued and a received note may exist for the same key, and the event's effect is
        // applied to each one found.
        var alvo = db.NotasEmitidas.Local.FirstOrDefault(n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave)
                   ?? await db.NotasEmitidas.FirstOrDefaultAsync(n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave, ct)
                       .ConfigureAwait(false);
        var tomada = db.NotasTomadas.Local.FirstOrDefault(n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave)
                     ?? await db.NotasTomadas.FirstOrDefaultAsync(n => n.EmpresaId == empresa.Id && n.ChaveAcesso == chave, ct)
                         .ConfigureAwait(false);

        // The event file goes under the competence of the related note, else the event's month,
        // else the current month.
        var competencia = (alvo ?? (NotaFiscalBase?)tomada)?.Competencia
            ?? DateOnly.FromDateTime(quando ?? _relogio.UtcAgora);
        competencia = new DateOnly(competencia.Year, competencia.Month, 1);
        var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, competencia, CategoriaDocumento.Eventos);
        var (caminhoXml, hashXml) = await _armazenamento
            .SalvarTextoAsync(pasta, ArmazenamentoDocumentos.NomeArquivoEvento(chave, tipo.Value, seq), xml, ct)
            .ConfigureAwait(false);

        var evento = new EventoFiscal
        {
            EmpresaId = empresa.Id,
            ChaveAcesso = chave,
            Tipo = tipo.Value,
            NumeroSequencial = seq,
            Origem = OrigemEvento.SincronizadoAdn,
            DataHoraEventoUtc = quando,
            Motivo = motivo,
            Nsu = nsu,
            CaminhoXml = caminhoXml,
            HashXmlSha256 = hashXml
        };
        db.EventosFiscais.Add(evento);
        // With no matching note yet, the event is only stored; GravarNotaAsync applies it when the
        // note arrives.
        if (alvo is not null) AplicarEfeito(alvo, evento);
        if (tomada is not null) AplicarEfeito(tomada, evento);
        cont.Eventos++;

        await MaloteEnfileirador.EnfileirarDocumentoAsync(db, empresa.Id, TipoItemMalote.EventoNota,
            evento.Id, chave, competencia, hashXml, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Besides the situation rule, maps the event type to a manifestation status on received notes;
    /// other types leave the status unchanged.
    /// </summary>
    internal static void AplicarEfeito(NotaFiscalBase nota, EventoFiscal e)
    {
        // Once a note is Cancelada or Substituida, only another of those two states
        // can replace it, so an older event applied later cannot revert it.
        if (e.EfeitoSobreSituacao is { } situacao
            && (nota.Situacao is not (SituacaoNFSe.Cancelada or SituacaoNFSe.Substituida)
                || situacao is SituacaoNFSe.Cancelada or SituacaoNFSe.Substituida))
        {
            nota.Situacao = situacao;
        }

        if (nota is NotaTomada tomada)
        {
            tomada.Manifestacao = e.Tipo switch
            {
                TipoEventoFiscal.ConfirmacaoPrestador or TipoEventoFiscal.ConfirmacaoTomador
                    or TipoEventoFiscal.ConfirmacaoIntermediario => StatusManifestacao.Confirmada,
                TipoEventoFiscal.RejeicaoPrestador or TipoEventoFiscal.RejeicaoTomador
                    or TipoEventoFiscal.RejeicaoIntermediario => StatusManifestacao.Rejeitada,
                TipoEventoFiscal.ConfirmacaoTacita => StatusManifestacao.ConfirmadaTacita,
                TipoEventoFiscal.ManifestacaoDesconhecimento => StatusManifestacao.Desconhecida,
                TipoEventoFiscal.CancelamentoManifestacao => StatusManifestacao.Pendente,
                _ => tomada.Manifestacao
            };
            if (tomada.Manifestacao != StatusManifestacao.Pendente)
                tomada.ManifestadaEmUtc ??= e.DataHoraEventoUtc;
        }
    }

    /// <summary>
    /// Generates PDFs for notes that have XML but no PDF, plus notes whose existing PDF is not in
    /// the current layout, and returns how many were written.
    /// </summary>
    private async Task<int> BaixarPdfsPendentesAsync(
        EmissorDbContext db, Empresa empresa, ContextoFiscal contexto, CancellationToken ct)
    {
        var pendentes = new List<NotaFiscalBase>();
        pendentes.AddRange(await db.NotasEmitidas
            .Where(n => n.EmpresaId == empresa.Id && n.ChaveAcesso != null && n.CaminhoXml != null
                        && n.CaminhoPdf == null)
            .OrderByDescending(n => n.DataEmissaoUtc).Take(MaximoPdfsPorCiclo).ToListAsync(ct)
            .ConfigureAwait(false));
        pendentes.AddRange(await db.NotasTomadas
            .Where(n => n.EmpresaId == empresa.Id && n.ChaveAcesso != null && n.CaminhoXml != null
                        && n.CaminhoPdf == null)
            .OrderByDescending(n => n.DataEmissaoUtc).Take(MaximoPdfsPorCiclo).ToListAsync(ct)
            .ConfigureAwait(false));
        // Tambem revisita PDFs ja gerados quando o leiaute mudou (melhorias
        // de layout sao retroativas).
        var comPdf = new List<NotaFiscalBase>();
        // Every note with a PDF is loaded here; the filter below narrows the list in memory using
        // the cache and the layout check.
        comPdf.AddRange(await db.NotasEmitidas.Where(n => n.EmpresaId == empresa.Id
            && n.ChaveAcesso != null && n.CaminhoXml != null && n.CaminhoPdf != null)
            .ToListAsync(ct).ConfigureAwait(false));
        comPdf.AddRange(await db.NotasTomadas.Where(n => n.EmpresaId == empresa.Id
            && n.ChaveAcesso != null && n.CaminhoXml != null && n.CaminhoPdf != null)
            .ToListAsync(ct).ConfigureAwait(false));
        // A PDF already checked with the same write time is skipped without reading it; one found
        // in the current layout is cached and excluded, and only outdated ones join the list.
        pendentes.AddRange(comPdf
            .Where(n => !PdfJaConferido(_armazenamento.Absoluto(n.CaminhoPdf!)))
            .Where(n => {
                var cam = _armazenamento.Absoluto(n.CaminhoPdf!);
                if (!DanfseLocal.EhLeiauteAtual(cam)) return true;
                MarcarConferido(cam);
                return false;
            })
            .OrderByDescending(n => n.DataEmissaoUtc).Take(MaximoPdfsPorCiclo));

        var gerados = 0;
        foreach (var nota in pendentes)
        {
            // The PDF is rebuilt from the stored XML using the note's current situation; a null
            // result leaves the note pending for a later cycle.
            var pdf = DanfseLocal.GerarDoArquivo(_armazenamento.Absoluto(nota.CaminhoXml!), nota.Situacao);
            if (pdf is null) continue;

            // The PDF goes next to the XML; the computed competence folder is used only when the
            // XML path has no directory part.
            var pasta = Path.GetDirectoryName(nota.CaminhoXml) ?? ArmazenamentoDocumentos.PastaRelativa(
                empresa, nota.Competencia,
                nota is NotaEmitida ? CategoriaDocumento.Emitidas : CategoriaDocumento.Tomadas);
            nota.CaminhoPdf = await _armazenamento.SalvarBytesAsync(pasta,
                ArmazenamentoDocumentos.NomeArquivoNota(nota.ChaveAcesso!, "pdf"), pdf, ct)
                .ConfigureAwait(false);
            // Saving after each PDF keeps earlier progress if a later note fails.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // Caching the new file's write time avoids rereading it on the next cycle.
            MarcarConferido(_armazenamento.Absoluto(nota.CaminhoPdf!));
            gerados++;
        }
        return gerados;
    }

    /// <summary>
    /// Process-wide cache keyed by absolute path, ignoring case, mapping each PDF to its last write
    /// time when it was checked; it starts empty after a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> PdfsConferidos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An entry counts only while the file exists with the same write time, so a replaced file is
    /// checked again.
    /// </summary>
    private static bool PdfJaConferido(string caminho) =>
        PdfsConferidos.TryGetValue(caminho, out var gravadoEmUtc) && File.Exists(caminho)
        && File.GetLastWriteTimeUtc(caminho) == gravadoEmUtc;

    private static void MarcarConferido(string caminho)
    {
        if (File.Exists(caminho))
            PdfsConferidos[caminho] = File.GetLastWriteTimeUtc(caminho);
    }

    /// <summary>
    /// Queries the service for events on recent notes that are neither cancelled nor substituted
    /// and records any new ones.
    /// </summary>
    private async Task VerificarEventosAsync(
        EmissorDbContext db, Empresa empresa, ContextoFiscal contexto, Contadores cont, CancellationToken ct)
    {
        var agora = _relogio.UtcAgora;
        // The 24-hour cut means each note is queried at most once a day.
        var corte = agora.AddHours(-24);
        // Eventos so existem para NFS-e de competencias ainda sujeitas a
        // cancelamento: verificar alem de 90 dias nao traz nada e so
        // consome a cota diaria do ADN.
        var janela = DateOnly.FromDateTime(agora.AddDays(-90));
        var candidatas = new List<NotaFiscalBase>();
        candidatas.AddRange(await db.NotasEmitidas
            .Where(n => n.EmpresaId == empresa.Id && n.ChaveAcesso != null && n.Competencia >= janela
                        && n.Situacao != SituacaoNFSe.Cancelada
                        && n.Situacao != SituacaoNFSe.Substituida
                        && (n.EventosVerificadosEmUtc == null || n.EventosVerificadosEmUtc < corte))
            .OrderBy(n => n.EventosVerificadosEmUtc).Take(MaximoVerificacoesEventosPorCiclo)
            .ToListAsync(ct).ConfigureAwait(false));
        candidatas.AddRange(await db.NotasTomadas
            .Where(n => n.EmpresaId == empresa.Id && n.ChaveAcesso != null && n.Competencia >= janela
                        && n.Situacao != SituacaoNFSe.Cancelada
                        && n.Situacao != SituacaoNFSe.Substituida
                        && (n.EventosVerificadosEmUtc == null || n.EventosVerificadosEmUtc < corte))
            .OrderBy(n => n.EventosVerificadosEmUtc).Take(MaximoVerificacoesEventosPorCiclo)
            .ToListAsync(ct).ConfigureAwait(false));

        // Never-checked notes are mapped to the minimum date so they come first, then the oldest
        // checks.
        foreach (var nota in candidatas
                     .OrderBy(n => n.EventosVerificadosEmUtc ?? DateTime.MinValue)
                     .Take(MaximoVerificacoesEventosPorCiclo))
        {
            var r = await _gateway.ConsultarEventosAsync(contexto, nota.ChaveAcesso!, ct)
                .ConfigureAwait(false);
            if (!r.Sucesso || r.Valor is null)
            {
                // The daily limit stops all remaining checks; any other failure skips the note
                // without updating its check time, so it stays a candidate next cycle.
                if (r.Falha == TipoFalhaFiscal.LimiteDiarioAtingido) return;
                continue;
            }

            // Each note's new events and its check time commit together.
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var e in r.Valor)
                await RegistrarEventoAsync(db, empresa, e.ChaveAcesso, e.Tipo, e.NumeroSequencial,
                    e.DataHoraRecebimentoUtc, null, null, e.Xml, cont, ct).ConfigureAwait(false);
            nota.EventosVerificadosEmUtc = _relogio.UtcAgora;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Contadores acumulados durante uma sincronização.</summary>
    internal sealed class Contadores
    {
        /// <summary>
        /// Shared by all controls and by the event check of one company run, and returned in its
        /// result.
        /// </summary>
        public int Emitidas, Tomadas, Eventos;
    }
}
