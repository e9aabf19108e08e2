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
        // A senha não tem binding no WPF: a caixa e SmtpSenha se copiam nos dois sentidos.
        SenhaSmtp.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler((_, _) => vm.SmtpSenha = SenhaSmtp.Password));
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.SmtpSenha) && SenhaSmtp.Password != vm.SmtpSenha) SenhaSmtp.Password = vm.SmtpSenha; };
        // Data loads only after GuardaContador allows it. Otherwise the page stays without data.
        Loaded += async (_, _) =>
        {
            if (await GuardaContador.ExigirAsync(vm.Estado, dialogos, Conteudo))
                await vm.CarregarAsync();
        };
    }
}
