using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Item pendente de envio ao AccountingSync. A chave de idempotência é obrigatória
/// e única, e o item nunca é removido até confirmação de a sincronização ter lido.
/// </summary>
public sealed class AccountingSyncQueueItem : EntidadeDaEmpresa
{
    /// <summary>
    /// A failure that brings Tentativas up to this value makes the item FalhaDefinitiva, so at most
    /// 11 retries are ever scheduled.
    /// </summary>
    public const int MaximoTentativas = 12;

    public CanalEntrega Canal { get; set; }
    public TipoItemMalote TipoItem { get; set; }

    /// <summary>Id da nota ou evento enviado, quando aplicável.</summary>
    public Guid? ReferenciaId { get; set; }

    /// <summary>Igual ao da nota/evento; impede duplicidade no destino.</summary>
    public string? ChaveAcesso { get; set; }

    public string ChaveIdempotencia { get; set; } = string.Empty;

    /// <summary>Caminhos absolutos dos XML/PDF incluídos nesta entrega.</summary>
    public string Arquivos { get; set; } = string.Empty;

    public DateOnly? Competencia { get; set; }
    public string? MetadadosJson { get; set; }

    public StatusFila Status { get; set; }
    public int Tentativas { get; set; }
    /// <summary>
    /// Starts at MinValue, which is earlier than any real time.
    /// </summary>
    public DateTime ProximaTentativaUtc { get; set; } = DateTime.MinValue;
    public DateTime? BloqueadoAteUtc { get; set; }
    public string? UltimoErro { get; set; }
    public DateTime? EnviadoEmUtc { get; set; }
    public string? ComprovanteEntrega { get; set; }

    /// <summary>
    /// Registra uma falha e calcula o próximo horário com backoff exponencial.
    /// Falha temporária reentra na fila; após o
    /// limite vira FalhaDefinitiva, recuperável com "Reenviar".
    /// </summary>
    public void RegistrarFalha(string erro, DateTime agoraUtc)
    {
        Tentativas++;
        // Only the first 2000 characters of the error are kept.
        UltimoErro = erro.Length > 2000 ? erro[..2000] : erro;
        // Cleared on both failure and success, so a finished attempt never leaves the item marked
        // as held.
        BloqueadoAteUtc = null;

        if (Tentativas >= MaximoTentativas)
        {
            Status = StatusFila.FalhaDefinitiva;
            // Returns before scheduling, so ProximaTentativaUtc keeps the value from the previous
            // failure.
            return;
        }

        Status = StatusFila.FalhaTemporaria;
        // 1 min, 2, 4, 8 ... limitado a seis horas.
        var minutos = Math.Min(Math.Pow(2, Tentativas - 1), 360);
        ProximaTentativaUtc = agoraUtc.AddMinutes(minutos);
    }

    public void RegistrarSucesso(string comprovante, DateTime agoraUtc)
    {
        Status = StatusFila.Enviado;
        EnviadoEmUtc = agoraUtc;
        BloqueadoAteUtc = null;
        UltimoErro = null;
        ComprovanteEntrega = comprovante;
    }
}
