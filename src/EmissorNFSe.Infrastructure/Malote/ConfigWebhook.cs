namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Configuração não-sigilosa do canal "webhook gov.br/ASSIST". Segredos
/// (token) ficam em SegredosWebhook, protegidos.
/// </summary>
public sealed record ConfigWebhook
{
    /// <summary>
    /// Empty until configured. A 60-second timeout applies when the JSON omits it.
    /// </summary>
    public string Url { get; init; } = string.Empty;
    public int TimeoutSegundos { get; init; } = 60;
}
