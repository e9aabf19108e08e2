using System;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Fiscal;

/// <summary>
/// Pedido de registro de um evento sobre uma nota já emitida.
/// </summary>
public sealed record PedidoEvento
{
    /// <summary>Chave de acesso da nota alvo do evento.</summary>
    public required string ChaveAcesso { get; init; }

    /// <summary>
    /// Required, so every initializer must set it along with the access key and justification. It
    /// is returned together with the key and sequence number in EventoRegistrado.
    /// </summary>
    public required TipoEventoFiscal Tipo { get; init; }

    /// <summary>Sequencial informado no pedido; o padrão é 1.</summary>
    public int NumeroSequencial { get; init; } = 1;

    /// <summary>Código do motivo do evento, quando aplicável.</summary>
    public string? CodigoMotivo { get; init; }

    /// <summary>Justificativa do evento.</summary>
    public required string Justificativa { get; init; }

    /// <summary>Chave de acesso da nota substituta, quando houver.</summary>
    public string? ChaveSubstituta { get; init; }
}

/// <summary>
/// Resultado do registro de um evento sobre uma nota.
/// </summary>
public sealed record EventoRegistrado(
    string ChaveAcesso,
    TipoEventoFiscal Tipo,
    int NumeroSequencial,
    string IdEvento,
    DateTime DataHoraUtc,
    string XmlEvento);
