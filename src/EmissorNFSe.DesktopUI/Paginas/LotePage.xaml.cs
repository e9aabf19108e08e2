using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Página de lote.
/// Recarrega as opções quando a empresa atual muda.
/// </summary>
public partial class LotePage : Page
{
    public LotePage(LoteViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.CarregarAsync();
        // Only a change of EmpresaAtual reloads the options; changes to other Estado properties
        // are ignored.
        vm.Estado.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.EmpresaAtual))
                await vm.CarregarAsync();
        };
    }
}
