/*
 * Immutable record holding an authorized NFSe's identifiers, UTC processing time and XML.
 */
namespace EmissorNFSe.Domain.Fiscal;

public sealed record NfseAutorizada(
    string ChaveAcesso,
    string NumeroNFSe,
    string IdDps,
    DateTime DataProcessamentoUtc,
    string XmlNfse);
