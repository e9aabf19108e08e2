namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Recorrência mensal de um serviço para um tomador: todo mês dispara uma nota com
/// aquele valor, na data escolhida, sem a pessoa ter de digitar nada
/// (<see cref="OrigemItemLote.Recorrencia"/>).
/// </summary>
public sealed class ContratoRecorrente : EntidadeDaEmpresa
{
    public Guid TomadorId { get; set; }
    public Guid ServicoFavoritoId { get; set; }

    /// <summary>Valor da nota deste contrato.</summary>
    public decimal Valor { get; set; }

    /// <summary>
    /// Descrição específica deste contrato, usada como discriminação em vez da padrão,
    /// quando preenchida.
    /// </summary>
    public string? Discriminacao { get; set; }

    /// <summary>Dia do mês em que a nota deste contrato é emitida.</summary>
    public int DiaEmissao { get; set; } = 1;

    /// <summary>Primeiro mês válido; nulo = vale desde sempre.</summary>
    public DateOnly? Inicio { get; set; }

    /// <summary>Último mês válido, inclusive; nulo = não tem fim.</summary>
    public DateOnly? Fim { get; set; }

    /// <summary>
    /// An inactive contract is kept but generates nothing.
    /// </summary>
    public bool Ativo { get; set; } = true;

    public string? Observacao { get; set; }
}
