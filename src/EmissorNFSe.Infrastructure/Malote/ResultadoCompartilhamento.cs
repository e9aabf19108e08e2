namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Resultado de um envio ao escritório.
/// </summary>
public sealed record ResultadoCompartilhamento(bool Sucesso, string? Link, string? Erro)
{
    /// <summary>
    /// A failure never carries a link, and Sucesso is always false here.
    /// </summary>
    public static ResultadoCompartilhamento Falha(string erro) => new(false, null, erro);
}
