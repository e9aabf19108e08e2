/*
 * Stores a fiscal event on an NFS-e for one company, tied to its note by access key, with sequence
 * number, origin, NSU and stored XML with its hash. EfeitoSobreSituacao maps the event type to the
 * situation the note takes: an indeferred cancellation or an unblock returns it to Autorizada, and
 * any type not listed gives null.
 */
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>Evento fiscal da NFS-e (cancelamento, bloqueio, etc.) recebido ou emitido.</summary>
public sealed class EventoFiscal : EntidadeDaEmpresa
{
    /// <summary>
    /// Same string as NotaFiscalBase.ChaveAcesso, which is how the event finds its note.
    /// </summary>
    public string ChaveAcesso { get; set; } = string.Empty;
    public TipoEventoFiscal Tipo { get; set; }
    public OrigemEvento Origem { get; set; }
    /// <summary>
    /// Defaults to 1 for the first event of a kind on a note.
    /// </summary>
    public int NumeroSequencial { get; set; } = 1;
    public DateTime? DataHoraEventoUtc { get; set; }

    /// <summary>Protocolo Id+Número do <c>pedRegEvento</c> (36 + 2 dígitos do <c>nSeqEvento</c>).</summary>
    public string? IdEvento { get; set; }
    public string? Motivo { get; set; }
    /// <summary>
    /// Null when the event did not come with an ADN sequence number.
    /// </summary>
    public long? Nsu { get; set; }
    public string? CaminhoXml { get; set; }
    public string? HashXmlSha256 { get; set; }
    public DateTime? EnviadoEscritorioEmUtc { get; set; }

    /// <summary>Situação resultante da nota após este evento, quando aplicável.</summary>
    public SituacaoNFSe? EfeitoSobreSituacao => Tipo switch
    {
        TipoEventoFiscal.Cancelamento or TipoEventoFiscal.CancelamentoDeferido or
            TipoEventoFiscal.CancelamentoOficio => SituacaoNFSe.Cancelada,
        TipoEventoFiscal.CancelamentoPorSubstituicao => SituacaoNFSe.Substituida,
        TipoEventoFiscal.SolicitacaoAnaliseCancelamento => SituacaoNFSe.CancelamentoEmAnalise,
        TipoEventoFiscal.CancelamentoIndeferido or TipoEventoFiscal.DesbloqueioOficio => SituacaoNFSe.Autorizada,
        TipoEventoFiscal.BloqueioOficio => SituacaoNFSe.Bloqueada,
        _ => null,
    };
}
