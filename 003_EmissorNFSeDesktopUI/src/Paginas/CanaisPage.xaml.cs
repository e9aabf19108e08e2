using System.Windows;
using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Página dedicada ao agendamento e à recepção por rede (FTP/API).
/// </summary>
public partial class CanaisPage : Page
{
    public CanaisPage(CanaisViewModel vm, Dialogos dialogos)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        // Data loads only after GuardaContador allows it. Otherwise the page stays without data.
        Loaded += async (_, _) =>
        {
            if (await GuardaContador.ExigirAsync(vm.Estado, dialogos, Conteudo))
                await vm.CarregarAsync();
        };
    }
}
