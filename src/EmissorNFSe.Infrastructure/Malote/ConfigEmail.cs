namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Configuração não-sigilosa do canal "e-mail do pedido". SMTP próprio
/// (relay do cliente ou SMTP de provedor, ex.: Kolab/Mailcow).
/// Segredos (senha SMTP) ficam em SegredosEmail, protegidos.
/// </summary>
public sealed record ConfigEmail
{
    /// <summary>Servidor SMTP.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>587 (STARTTLS) ou 465 (SSL/TLS implícito).</summary>
    public int Porta { get; init; } = 587;

    /// <summary>True quando a porta é 465 (SSL/TLS desde o início).</summary>
    public bool SslImplicito { get; init; }

    /// <summary>Usuário de autenticação; vazio = envio sem autenticar
    /// (relay interno do cliente com IP do servidor liberado).</summary>
    public string Usuario { get; init; } = string.Empty;

    /// <summary>Endereço do remetente.</summary>
    public string Remetente { get; init; } = string.Empty;

    /// <summary>Destinatário padrão, independente do contato do RPS.</summary>
    public IReadOnlyList<string> Destinatarios { get; init; } = Array.Empty<string>();

    /// <summary>20 MB por mensagem.</summary>
    public long TamanhoMaximoAnexosBytes { get; init; } = 20L * 1024 * 1024;
}
