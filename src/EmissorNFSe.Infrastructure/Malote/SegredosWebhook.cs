namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Segredos do canal Webhook, gravados protegidos (em
/// ConfiguracaoProtegida).
/// </summary>
public sealed record SegredosWebhook
{
    /// <summary>
    /// Null when the channel has no protected data stored.
    /// </summary>
    public string? Token { get; init; }
}
