using EmissorNFSe.Domain.Abstractions;

namespace EmissorNFSe.Infrastructure;

/// <summary>O relógio do sistema operacional.</summary>
public sealed class RelogioSistema : IRelogio
{
    public DateTime UtcAgora => DateTime.UtcNow;
}
