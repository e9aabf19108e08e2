using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using MailKit.Net.Smtp;
using MimeKit;

namespace EmissorNFSe.Infrastructure.Malote.Canais;

/// <summary>
/// Each implementation serves one delivery channel, identified by Canal.
/// </summary>
public interface ICanalEntrega
{
    CanalEntrega Canal { get; }
    Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken ct);
}
