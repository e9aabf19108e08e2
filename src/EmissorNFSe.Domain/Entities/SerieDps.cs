namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Série do DPS da empresa. O número é incrementado de forma atômica sob
/// bloqueio (ver <c>NumeracaoDpsRepository.ReservarProximoNumeroAsync</c>).
/// </summary>
public sealed class SerieDps : EntidadeDaEmpresa
{
    public string Serie { get; set; } = string.Empty;
    public bool Ativa { get; set; } = true;
    /// <summary>
    /// Last number already used. The next number comes only through the repository's locked
    /// increment.
    /// </summary>
    public long UltimoNumero { get; set; }
    public string? Observacao { get; set; }
}
