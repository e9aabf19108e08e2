/*
 * Code-behind for a WPF page that uses the given view model as its data context and starts its
 * data load when the page loads. It keeps two elements in step with state: the last-note card,
 * shown only once UltimaNota is set (scrolling to the top), and the no-company warning, hidden
 * while Estado.TemEmpresa is true.
 */
using System.Windows;
using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;

namespace EmissorNFSe.DesktopUI.Paginas;

public partial class EmitirPage : Page
{
    public EmitirPage(EmitirViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;

        // Loading runs on every Loaded event rather than in the constructor, and WPF can raise
        // Loaded again when the page is shown again.
        Loaded += async (_, _) => await vm.CarregarAsync();

        // Applied once up front because the handlers below only react to later property changes.
        AtualizarVisibilidade(vm);

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EmitirViewModel.UltimaNota))
            {
                AtualizarVisibilidade(vm);
            }
        };

        // TemEmpresa lives on Estado, not on the view model, so a separate subscription is needed.
        vm.Estado.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.TemEmpresa))
            {
                AtualizarVisibilidade(vm);
            }
        };
    }

    // Cartão de sucesso fica colapsado até existir nota; ao aparecer, rola ao topo.
    private void AtualizarVisibilidade(EmitirViewModel vm)
    {
        CartaoUltima.Visibility = vm.UltimaNota is null ? Visibility.Collapsed : Visibility.Visible;
        if (vm.UltimaNota is not null)
        {
            Rolagem.ScrollToTop();
        }

        AvisoSemEmpresa.Visibility = vm.Estado.TemEmpresa ? Visibility.Collapsed : Visibility.Visible;
    }
}
