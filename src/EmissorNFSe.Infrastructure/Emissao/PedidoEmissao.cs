using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Fiscal;

namespace EmissorNFSe.Infrastructure.Emissao;

/// <summary>Dados de entrada de um pedido de emissão: um serviço favorito atendido para um cliente.</summary>
public sealed record PedidoEmissao
{
    public required Guid EmpresaId { get; init; }
    public required Guid ServicoFavoritoId { get; init; }

    /// <summary>Cliente atendido. Opcional para NFS-e de tomador nacional; obrigatório no exterior.</summary>
    public Guid? TomadorId { get; init; }

    public required decimal Valor { get; init; }

    /// <summary>Quando vazio, usa o texto padrão (ou o último emitido) do serviço favorito.</summary>
    public string Discriminacao { get; init; }

    public DateOnly? Competencia { get; init; }
    /// <summary>
    /// Left unset, this is zero, meaning no discount.
    /// </summary>
    public decimal DescontoIncondicionado { get; init; }
    public string InformacoesComplementares { get; init; }

    /// <summary>Substituta: preenchido pela tela quando o operador optar por substituir.</summary>
    public string? ChaveSubstituida { get; init; }
}

/// <summary>
/// Pendente is kept apart from Sucesso, so a result can report an issuing that is still pending;
/// Mensagem carries the readable text either way.
/// </summary>
public sealed record ResultadoEmissao(
    bool Sucesso,
    bool Pendente,
    NotaEmitida Nota,
    MensagemAmigavel Mensagem);

/// <summary>
/// A preview yields only PDF bytes and a message, never an issued invoice.
/// </summary>
public sealed record ResultadoPrevia(byte[] Pdf, MensagemAmigavel Mensagem);
