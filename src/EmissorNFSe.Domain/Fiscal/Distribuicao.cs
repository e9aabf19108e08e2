/*
 * Immutable records for distributed documents and the batch that groups them.
 */
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Fiscal;

public sealed record DocumentoDistribuido(
    long Nsu,
    string ChaveAcesso,
    TipoDocumentoDistribuido Tipo,
    TipoEventoFiscal? TipoEvento,
    string Xml,
    DateTime? DataHoraGeracaoUtc);

/// <summary>
/// The batch also reports the highest NSU received and whether more documents remain.
/// </summary>
public sealed record LoteDistribuicao(
    IReadOnlyList<DocumentoDistribuido> Documentos,
    long MaiorNsuRecebido,
    bool HaMaisDocumentos);
