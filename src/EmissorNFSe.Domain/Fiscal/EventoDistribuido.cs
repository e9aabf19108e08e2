/*
 * Immutable record of one fiscal event for an access key, with its XML.
 */
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Fiscal;

public sealed record EventoDistribuido(
    string ChaveAcesso,
    TipoEventoFiscal Tipo,
    int NumeroSequencial,
    DateTime? DataHoraRecebimentoUtc,
    string Xml);
