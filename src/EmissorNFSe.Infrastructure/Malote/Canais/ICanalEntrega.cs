using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Malote.Canais;

/// <summary>Um arquivo já materializado no local de staging do malote.</summary>
public sealed record ArquivoEntrega(string CaminhoAbsoluto, string CaminhoPadronizado, string ContentType)
{
    /// <summary>
    /// The name comes from the standardized path, so staging file names never reach the recipient.
    /// </summary>
    public string Nome => Path.GetFileName(CaminhoPadronizado);
}

/// <summary>O pacote que um canal entrega: um item da fila, com os arquivos que
/// o compõem.</summary>
public sealed record PacoteEntrega(
    Empresa Empresa,
    AccountingSyncQueueItem Item,
    IReadOnlyList<ArquivoEntrega> Arquivos,
    string Assunto,
    string Resumo,
    IReadOnlyDictionary<string, string> Metadados);

/// <summary>Falha que repetir não muda: dado recusado, autenticação inválida, contrato
/// divergente.</summary>
public sealed class EntregaPermanenteException : Exception
{
    public EntregaPermanenteException(string mensagem, Exception? inner = null) : base(mensagem, inner) { }
}

/// <summary>Adiamento de uma entrega: leva a janela de espera antes da próxima
/// tentativa.</summary>
public sealed class EntregaAdiadaException : Exception
{
    /// <summary>
    /// The message holds the reason. The wait time is kept separately in Espera.
    /// </summary>
    public EntregaAdiadaException(string motivo, TimeSpan espera) : base(motivo) => Espera = espera;
    public TimeSpan Espera { get; }
}

/// <summary>Um canal de saída. Contrato único, três canais, mesma esteira: o que
/// diferencia é só o transporte (pasta, e-mail, webhook). Devolve o identificador
/// externo do envio (id de mensagem/entrega) para conferência — pode ser vazio
/// quando o canal não expõe um (cópia de arquivo, por exemplo).</summary>
public interface ICanalEntrega
{
    CanalEntrega Canal { get; }
    Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken cancellationToken);
}
