/*
 * Sends a delivery package as one or more SMTP messages. EnviarAsync checks the plain
 * configuration with Validar, decrypts the password, and groups the attachments with Fatiar. It
 * then opens one connection and sends one message per group, each built by MontarMensagem. The
 * Message-IDs of all messages are joined into the returned identifier. Login rejections and
 * refused sender or recipient addresses become EntregaPermanenteException, and any other failure
 * leaves the method unchanged.
 */
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace EmissorNFSe.Infrastructure.Malote.Canais;

/// <summary>
/// Entrega por e-mail via SMTP com usuário e senha. Os anexos são fatiados em
/// várias mensagens quando passam do limite configurado.
/// </summary>
public sealed class EmailCanal : ICanalEntrega
{
    private readonly ISecretProtector _protetor;
    public EmailCanal(ISecretProtector protetor) => _protetor = protetor;
    public CanalEntrega Canal => CanalEntrega.Email;

    public async Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken ct)
    {
        var cfg = CanalConfigSerializer.Ler<ConfigEmail>(config);
        // Runs before the password is decrypted or any connection opens, so a bad host, port or
        // address fails at once as permanent.
        Validar(cfg);
        var senha = CanalConfigSerializer.LerSegredos<SegredosEmail>(config, _protetor).Senha;

        // Grouping always yields at least one group, so a package without files still sends one
        // message carrying only the text body.
        var partes = Fatiar(pacote.Arquivos, cfg.TamanhoMaximoAnexosBytes);
        // Timeout is in milliseconds, giving two minutes per SMTP operation.
        using var smtp = new SmtpClient { Timeout = 120_000 };
        try
        {
            // With implicit SSL, TLS starts on connect. Otherwise STARTTLS is required when a user
            // will log in, so credentials never go in plain text, and used if offered when not.
            await smtp.ConnectAsync(cfg.Host, cfg.Porta,
                cfg.SslImplicito ? SecureSocketOptions.SslOnConnect
                : string.IsNullOrEmpty(cfg.Usuario) ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.StartTls, ct)
                .ConfigureAwait(false);
            // Login happens only when a user name is set; a missing stored password is sent as an
            // empty string.
            if (!string.IsNullOrEmpty(cfg.Usuario))
                await smtp.AuthenticateAsync(cfg.Usuario, senha ?? string.Empty, ct).ConfigureAwait(false);

            var ids = new List<string>();
            for (var i = 0; i < partes.Count; i++)
            {
                // Numbering is 1-based so subjects read like "(parte 1/3)"; each message is
                // disposed right after it is sent.
                using var msg = MontarMensagem(pacote, cfg, partes[i], i + 1, partes.Count);
                await smtp.SendAsync(msg, ct).ConfigureAwait(false);
                ids.Add(msg.MessageId ?? string.Empty);
            }
            // Passing true sends QUIT before closing; the ids come back in send order,
            // comma-separated.
            await smtp.DisconnectAsync(true, ct).ConfigureAwait(false);
            return string.Join(", ", ids);
        }
        catch (MailKit.Security.AuthenticationException ex)
        {
            throw new EntregaPermanenteException("Usuário ou senha do e-mail recusados pelo servidor SMTP.", ex);
        }
        catch (SmtpCommandException ex) when (ex.ErrorCode is SmtpErrorCode.RecipientNotAccepted or SmtpErrorCode.SenderNotAccepted)
        {
            // Only refused sender or recipient mailboxes are permanent here; other SMTP command
            // errors propagate unchanged.
            throw new EntregaPermanenteException(
                "Endereço recusado pelo servidor: " + ex.Mailbox?.Address, ex);
        }
    }

    internal static void Validar(ConfigEmail cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.Host) || cfg.Porta <= 0)
            throw new EntregaPermanenteException("Servidor SMTP não configurado.");
        if (!EnderecoValido(cfg.Remetente))
            throw new EntregaPermanenteException("Remetente do e-mail inválido.");
        // An empty list fails too, and a single bad address rejects the whole list.
        if (cfg.Destinatarios.Count == 0 || cfg.Destinatarios.Any(d => !EnderecoValido(d)))
            throw new EntregaPermanenteException("Destinatário(s) do e-mail do escritório inválido(s).");
    }

    internal static bool EnderecoValido(string s)
    {
        if (!MailboxAddress.TryParse(s, out var a)) return false;
        var arroba = a.Address.IndexOf('@');
        return arroba > 0 && a.Address.IndexOf('.', arroba) > arroba + 1 && !a.Address.EndsWith('.');
    }

    internal static MimeMessage MontarMensagem(
        PacoteEntrega pacote, ConfigEmail cfg, IReadOnlyList<ArquivoEntrega> anexos, int parte, int totalPartes)
    {
        var msg = new MimeMessage();
        msg.From.Add(MailboxAddress.Parse(cfg.Remetente));
        foreach (var d in cfg.Destinatarios) msg.To.Add(MailboxAddress.Parse(d));
        msg.Subject = totalPartes > 1 ? $"{pacote.Assunto} (parte {parte}/{totalPartes})" : pacote.Assunto;
        // The id is set here so EnviarAsync can read it back after sending and report it.
        msg.MessageId = MimeUtils.GenerateMessageId();
        // These headers tie each message back to its company document and queue item idempotency
        // key.
        msg.Headers.Add("X-Emissor-Cnpj", pacote.Empresa.Documento);
        msg.Headers.Add("X-Emissor-Idempotency-Key", pacote.Item.ChaveIdempotencia);
        var corpo = new BodyBuilder { TextBody = pacote.Resumo };
        // Each attachment is read whole into memory and named after the standardized path's file
        // name, not the staging file.
        foreach (var f in anexos)
            corpo.Attachments.Add(f.Nome, File.ReadAllBytes(f.CaminhoAbsoluto), ContentType.Parse(f.ContentType));
        msg.Body = corpo.ToMessageBody();
        return msg;
    }

    /// <summary>Fatia os anexos em mensagens de até <paramref name="limite"/> bytes
    /// (Base64 infla ~37%). Um anexo maior que o limite já entra sozinho em sua mensagem.</summary>
    internal static List<IReadOnlyList<ArquivoEntrega>> Fatiar(
        IReadOnlyList<ArquivoEntrega> arquivos, long limite)
    {
        var partes = new List<IReadOnlyList<ArquivoEntrega>>();
        var atual = new List<ArquivoEntrega>();
        long tamanho = 0;
        foreach (var a in arquivos)
        {
            // Example with a 12 MB limit and files of 3, 3 and 6 MB: the estimates are 4.11, 4.11
            // and 8.22. The first two total 8.22 and share a group, and adding the third would
            // reach 16.44, so it starts a second group.
            var estimado = (long)(new FileInfo(a.CaminhoAbsoluto).Length * 1.37);
            // The Count check always keeps the first file of a group, so a limit of zero or below
            // puts each file in its own group.
            if (atual.Count > 0 && tamanho + estimado > limite)
            {
                partes.Add(atual);
                atual = [];
                tamanho = 0;
            }
            atual.Add(a);
            tamanho += estimado;
        }
        // Adds the last open group; for an empty file list it adds one empty group.
        if (atual.Count > 0 || partes.Count == 0) partes.Add(atual);
        return partes;
    }
}
