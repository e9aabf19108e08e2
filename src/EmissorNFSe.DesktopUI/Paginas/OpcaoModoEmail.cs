namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Opção do seletor de modo de envio.
/// </summary>
public sealed record OpcaoModoEmail(Domain.Enums.ModoEnvioEmail Valor, string Texto);
