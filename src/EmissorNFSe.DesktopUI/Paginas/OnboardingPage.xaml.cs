/*
 * Wires the onboarding page to its view model, which it also sets as the data context. Files
 * dropped on the drop area are handed to the view model for analysis. On load it lists Windows
 * certificates and loads the current company. Only then does it check the state, asking for the
 * office code when a company exists but cannot be configured.
 */
using System.Windows;
using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;

namespace EmissorNFSe.DesktopUI.Paginas;

public partial class OnboardingPage : Page
{
    private readonly OnboardingViewModel _vm;

    public OnboardingPage(OnboardingViewModel vm, Dialogos dialogos)
    {
        ArgumentNullException.ThrowIfNull(vm);
        _vm = vm;
        InitializeComponent();
        DataContext = vm;

        AreaSoltar.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        AreaSoltar.Drop += async (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] caminhos)
                await _vm.AnalisarArquivosAsync(caminhos);
        };

        Loaded += async (_, _) =>
        {
            vm.ListarCertificadosWindows();
            await vm.CarregarEmpresaAtualAsync();
            // Defesa de último recurso: se empresa já existe mas não passa na trava,
            // exige código do escritório antes de deixar reclassificar.
            if (vm.Estado.TemEmpresa && !vm.Estado.PodeConfigurar)
                await GuardaContador.ExigirAsync(vm.Estado, dialogos, this);
        };
    }
}
