using System.Windows;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Guarda da área do contador: se ainda não é possível configurar, pede a senha; sem ela,
/// o conteúdo fica desabilitado.
/// </summary>
public static class GuardaContador
{
    /// <summary>
    /// Pede a senha na hora se ainda não foi informada. Devolve se a ação pode prosseguir.
    /// </summary>
    public static async Task<bool> ExigirAsync(AppState estado, Dialogos dialogos, FrameworkElement conteudo)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(dialogos);
        ArgumentNullException.ThrowIfNull(conteudo);

        // Already unlocked: the content is re-enabled and no password is asked.
        if (estado.PodeConfigurar)
        {
            conteudo.IsEnabled = true;
            return true;
        }

        string? senha = await dialogos.PedirTextoAsync("Área do contador", "Senha do contador", senha: true);

        // Null means the prompt was cancelled. An empty string typed with OK still goes to
        // DesbloquearAsync.
        if (senha is not null
            && await estado.DesbloquearAsync(senha))
        {
            conteudo.IsEnabled = true;
            return true;
        }

        // Errou, cancelou ou fechou a caixa: segue bloqueado e avisa por quê.
        conteudo.IsEnabled = false;
        dialogos.Aviso("Área bloqueada", "Estas configurações são protegidas pelo escritório de contabilidade.");
        return false;
    }
}
