namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Configuração não-sigilosa do canal "pasta na nuvem".
/// </summary>
public sealed record ConfigPastaNuvem
{
    /// <summary>
    /// Empty until set; only non-secret values live in this record.
    /// </summary>
    public string PastaDestino { get; init; } = string.Empty;
}
