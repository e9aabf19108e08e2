/*
 * Wires the issued NFS-e page to its view model and reloads the view model's data whenever the
 * page raises Loaded.
 */
using System.Windows.Controls;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>Consulta das NFS-e emitidas.</summary>
public partial class EmitidasPage : Page
{
    public EmitidasPage(EmitidasViewModel vm)
    {
        // A null view model fails here, before any XAML is built.
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.CarregarAsync();
    }
}
