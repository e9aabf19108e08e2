using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Página da carteira de sequenciais. Carrega os dados do ViewModel ao abrir.
/// </summary>
public partial class CarteiraPage : Page
{
    public CarteiraPage(CarteiraViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        // Loaded can fire again whenever the page re-enters the visual tree, so each visit reloads
        // the data.
        Loaded += async (_, _) => await vm.CarregarAsync();
    }
}
