namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Segredos do canal E-mail do pedido, gravados protegidos.
/// </summary>
public sealed record SegredosEmail
{
    /// <summary>
    /// Null when the channel has no protected data stored.
    /// </summary>
    public string? Senha { get; init; }
}
