/*
 * Records a fiscal event on an issued or received NFS-e: it loads the note, picks the event type,
 * checks the justification and the access key, and sends the request through the national gateway.
 * The sequence number is the count of this company's earlier events of the same type for the same
 * access key, plus one. On success the returned XML is stored and, in one save, the event, the
 * note's reflected state, a sync-queue item and an audit entry are written. A null result means
 * success, while a message object carries either a local validation refusal or the translated
 * government error.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Emissao;

/// <summary>
/// Cancelamento (101101) e manifestação do tomador (203202 confirmação, 203206 rejeição) ou do intermediário
/// (204203 confirmação, 204207 rejeição): justificativa conferida, sequencial do evento e mensagens do governo traduzidas.
/// </summary>
public sealed class EventosService
{
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly INfseNacionalGateway _gateway;
    private readonly ArmazenamentoDocumentos _armazenamento;
    private readonly FiscalErrorTranslator _tradutor;
    /// <summary>
    /// Optional; when absent, nothing is woken after a successful save.
    /// </summary>
    private readonly AccountingSyncService? _malote;

    public EventosService(
        IDbContextFactory<EmissorDbContext> fabrica,
        INfseNacionalGateway gateway,
        ArmazenamentoDocumentos armazenamento,
        FiscalErrorTranslator tradutor,
        AccountingSyncService? malote = null)
    {
        _fabrica = fabrica;
        _gateway = gateway;
        _armazenamento = armazenamento;
        _tradutor = tradutor;
        _malote = malote;
    }

    /// <summary>
    /// Only issued notes can be cancelled, and the type is always Cancelamento whatever role the
    /// selector receives.
    /// </summary>
    public Task<MensagemAmigavel?> CancelarAsync(Guid notaEmitidaId, string codigoMotivo, string justificativa, CancellationToken ct = default) =>
        RegistrarAsync(notaEmitidaId, emitida: true, _ => TipoEventoFiscal.Cancelamento, codigoMotivo, justificativa, ct);

    public Task<MensagemAmigavel?> ManifestarAsync(Guid notaTomadaId, bool confirmar, string codigoMotivo, string? justificativa, CancellationToken ct = default)
    {
        // A null justification becomes a default text when confirming but an empty string when
        // rejecting, so a rejection without text fails the 15-character check below.
        var justificativaReal = justificativa ?? (confirmar ? "Serviço confirmado pelo tomador" : string.Empty);
        return RegistrarAsync(notaTomadaId, emitida: false, papel => papel == PapelRecebimento.Intermediario
            ? (confirmar ? TipoEventoFiscal.ConfirmacaoIntermediario : TipoEventoFiscal.RejeicaoIntermediario)
            : (confirmar ? TipoEventoFiscal.ConfirmacaoTomador : TipoEventoFiscal.RejeicaoTomador), codigoMotivo, justificativaReal, ct);
    }

    private async Task<MensagemAmigavel?> RegistrarAsync(Guid notaId, bool emitida, Func<PapelRecebimento, TipoEventoFiscal> tipoPor, string codigoMotivo, string justificativa, CancellationToken ct)
    {
        // Each call gets its own context from the factory, disposed when the method ends.
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);

        NotaFiscalBase nota = emitida
            ? await db.NotasEmitidas.SingleAsync(n => n.Id == notaId, ct).ConfigureAwait(false)
            : await db.NotasTomadas.SingleAsync(n => n.Id == notaId, ct).ConfigureAwait(false);

        // Issued notes have no receiving role, so they are treated as Tomador; for a received note
        // its stored role picks the intermediary or taker event type.
        var tipo = tipoPor(nota is NotaTomada t ? t.Papel : PapelRecebimento.Tomador);

        // Cancelamento e rejeição exigem justificativa com pelo menos 15 caracteres.
        if (tipo is TipoEventoFiscal.Cancelamento or TipoEventoFiscal.RejeicaoTomador or TipoEventoFiscal.RejeicaoIntermediario && justificativa.Trim().Length < 15)
        {
            // Length is measured after trimming, so padding with spaces does not pass.
            return new MensagemAmigavel(Titulo: "Justificativa curta", Explicacao: "O governo exige uma justificativa com pelo menos 15 caracteres.", OQueFazer: "Descreva o motivo com mais detalhes.");
        }

        // Checked after the justification, so a short justification is reported even for an
        // unauthorized note.
        if (nota.ChaveAcesso is null)
        {
            return new MensagemAmigavel(Titulo: "Nota sem chave de acesso", Explicacao: "Esta nota ainda não foi autorizada.", OQueFazer: "Aguarde a autorização antes do evento.");
        }

        var empresa = await db.Empresas.SingleAsync(e => e.Id == nota.EmpresaId, ct).ConfigureAwait(false);
        // Takes the principal certificate with the latest expiry; FirstAsync and SingleAsync throw
        // rather than return a message when nothing matches.
        var certificado = await db.Certificados.Where(c => c.EmpresaId == empresa.Id && c.Principal).OrderByDescending(c => c.ValidoAteUtc).FirstAsync(ct).ConfigureAwait(false);

        // Example: two earlier rejections by the taker on this key give ocorridos = 2, so the
        // request goes out with NumeroSequencial = 3.
        var ocorridos = await db.EventosFiscais.CountAsync(e => e.EmpresaId == empresa.Id && e.ChaveAcesso == nota.ChaveAcesso && e.Tipo == tipo, ct).ConfigureAwait(false);

        var resultado = await _gateway.RegistrarEventoAsync(
            new ContextoFiscal(empresa, certificado, empresa.Ambiente),
            new PedidoEvento { ChaveAcesso = nota.ChaveAcesso, Tipo = tipo, NumeroSequencial = ocorridos + 1, CodigoMotivo = codigoMotivo, Justificativa = justificativa.Trim() },
            ct).ConfigureAwait(false);

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            // Gateway failures, or a success carrying no value, are turned into a user-facing
            // message and nothing is stored or saved.
            return _tradutor.Traduzir(resultado.Falha, resultado.Mensagens);
        }

        var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, nota.Competencia, CategoriaDocumento.Eventos);
        var sequencial = ocorridos + 1;
        // The file name is built from key, type and sequence, and the returned path and SHA-256
        // hash are kept on the event record.
        var (caminho, hash) = await _armazenamento.SalvarTextoAsync(pasta, ArmazenamentoDocumentos.NomeArquivoEvento(nota.ChaveAcesso, tipo, sequencial), resultado.Valor.XmlEvento, ct).ConfigureAwait(false);

        var evento = new EventoFiscal
        {
            EmpresaId = empresa.Id,
            ChaveAcesso = nota.ChaveAcesso,
            Tipo = tipo,
            NumeroSequencial = sequencial,
            Origem = OrigemEvento.Local,
            DataHoraEventoUtc = resultado.Valor.DataHoraUtc,
            IdEvento = resultado.Valor.IdEvento,
            Motivo = justificativa.Trim(),
            CaminhoXml = caminho,
            HashXmlSha256 = hash,
        };
        db.EventosFiscais.Add(evento);
        SincronizacaoAdnService.AplicarEfeito(nota, evento); // o reflexo na nota já no registro do evento
        // Runs before SaveChangesAsync and is handed this same context and the event's hash.
        await MaloteEnfileirador.EnfileirarDocumentoAsync(db, empresa.Id, TipoItemMalote.EventoNota, evento.Id, nota.ChaveAcesso, nota.Competencia, hash, ct).ConfigureAwait(false);
        db.Auditoria.Add(new RegistroAuditoria
        {
            EmpresaId = empresa.Id,
            Categoria = "Evento",
            Acao = tipo.ToString(),
            Descricao = $"{tipo} registrado para a NFS-e {nota.NumeroNFSe}: {justificativa.Trim()}",
            Referencia = nota.ChaveAcesso,
            UsuarioWindows = Environment.UserName,
        });

        // The event, the note's changes and the audit entry are committed here in a single call.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Woken only after the commit, so the queued item is already stored when the sync runs.
        _malote?.Acordar();
        return null;
    }
}
