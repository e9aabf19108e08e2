using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Adn;

/// <summary>Resultado da sincronização de uma empresa.</summary>
public sealed record ResultadoSincronizacao(
    Guid EmpresaId,
    StatusSincronizacao Status,
    int NotasEmitidas,
    int NotasTomadas,
    int Eventos,
    int PdfsBaixados,
    string? Erro);
