/*
 * Immutable record of a certificate's holder, issuer, validity window and private-key presence.
 */
namespace EmissorNFSe.Domain.Abstractions;

public sealed record CertificadoInfo(
    string Thumbprint,
    string Titular,
    string? DocumentoTitular,
    string? Emissor,
    DateTime ValidoDeUtc,
    DateTime ValidoAteUtc,
    bool PossuiChavePrivada);
