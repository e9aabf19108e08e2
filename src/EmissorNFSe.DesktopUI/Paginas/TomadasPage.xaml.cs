using System.Windows.Controls;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>DF-e de NFS-e distribuídas em que a empresa é tomadora.</summary>
public partial class TomadasPage : Page
{
    public TomadasPage(TomadasViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        // Loaded can fire more than once, so each visit reloads the list.
        Loaded += async (_, _) => await vm.CarregarAsync();
    }
}
