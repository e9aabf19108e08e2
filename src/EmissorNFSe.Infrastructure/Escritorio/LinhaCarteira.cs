using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Escritorio;

/// <summary>
/// Linha da grade da carteira de clientes.
/// </summary>
/// <param name="EmpresaId">Empresa/cliente.</param>
/// <param name="RazaoSocial">Razao social salva.</param>
/// <param name="Documento">CNPJ/CPF.</param>
/// <param name="Ambiente">Ambiente onde a empresa esta configurada.</param>
/// <param name="DiasCertificado">Dias para o vencimento do certificado (null quando ausente).</param>
/// <param name="FarolCertificado">Farol do certificado.</param>
/// <param name="Certificado">Resumo legivel do certificado.</param>
/// <param name="UltimaSincronizacaoUtc">Momento da ultima sincronizacao.</param>
/// <param name="StatusSincronizacao">Status da ultima sincronizacao.</param>
/// <param name="FarolSincronizacao">Farol da sincronizacao.</param>
/// <param name="Emitidas">Notas emitidas.</param>
/// <param name="Tomadas">Notas tomadas.</param>
/// <param name="Canceladas">Notas canceladas.</param>
/// <param name="RetencoesTomadas">Retencoes nos servicos tomados.</param>
/// <param name="FalhasMalote">Falhas de malote.</param>
/// <param name="PendentesLote">Itens pendentes de lote.</param>
public sealed record LinhaCarteira(
    Guid EmpresaId,
    string RazaoSocial,
    string Documento,
    AmbienteFiscal Ambiente,
    int? DiasCertificado,
    Farol FarolCertificado,
    string Certificado,
    DateTime? UltimaSincronizacaoUtc,
    StatusSincronizacao StatusSincronizacao,
    Farol FarolSincronizacao,
    int Emitidas,
    int Tomadas,
    int Canceladas,
    decimal RetencoesTomadas,
    int FalhasMalote,
    int PendentesLote);
