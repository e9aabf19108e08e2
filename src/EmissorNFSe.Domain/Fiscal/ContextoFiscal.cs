using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Fiscal;

/// <summary>Contexto de uma chamada fiscal: empresa, certificado (A1/A3) e ambiente.</summary>
public sealed record ContextoFiscal(Empresa Empresa, CertificadoDigital? Certificado, AmbienteFiscal Ambiente);
