/*
 * Gates the program behind a license check and then an access password, switching one WPF window
 * between five panels: checking, activation, create password, enter password and recover password.
 * On load, IniciarAsync asks LicencaService for the license status and either opens the password
 * flow, shows activation or ends the dialog with false. The password flow reads the single
 * installation configuration row and shows the create panel when no password exists, or the enter
 * panel when one does. Recovery sends a random six-digit code by e-mail, keeps only its SHA-256
 * hash in memory for 15 minutes and saves the new password once that code matches. Every long
 * action runs through Ocupar, which disables the window and shows the busy indicator until the
 * action finishes.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.DesktopUI.Branding;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace EmissorNFSe.DesktopUI.Acesso;

/// <summary>
/// A porta de entrada do programa (desde 1.0.4).
///
/// Em qualquer computador que não esteja autorizado, ninguém passa daqui: ou a
/// ativação vence, ou o programa nem abre. Depois da ativação, a senha.
/// </summary>
public partial class JanelaAcesso : FluentWindow
{
    /// <summary>
    /// Limit shared by wrong passwords before the 30-second lock and by wrong recovery codes before
    /// a new code is needed.
    /// </summary>
    private const int MaxErros = 5;

    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly LicencaService _licenca;
    private readonly BrandingOptions _branding;
    private readonly bool _somenteSenha;
    private readonly string _versao;

    /// <summary>
    /// Wrong-password count since the last lock; reset to zero when the lock ends.
    /// </summary>
    private int _erros;
    /// <summary>
    /// SHA-256 of the last recovery code sent, null when no code is pending or after it has been
    /// used, so each code works only once.
    /// </summary>
    private byte[]? _codigoHash;
    private DateTime _codigoExpiraUtc;
    /// <summary>
    /// Wrong recovery codes for the pending code; Esqueci_Click resets it whenever a new code is
    /// sent.
    /// </summary>
    private int _errosCodigo;

    public JanelaAcesso(IServiceProvider services, bool somenteSenha = false)
    {
        ArgumentNullException.ThrowIfNull(services);

        InitializeComponent();

        _fabrica = services.GetRequiredService<IDbContextFactory<EmissorDbContext>>();
        _licenca = services.GetRequiredService<LicencaService>();
        _branding = services.GetRequiredService<BrandingOptions>();
        _somenteSenha = somenteSenha;
        _versao = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

        Title = _branding.NomeAplicativo;
        BarraTitulo.Title = _branding.NomeAplicativo;

        var logo = MainWindow.Carregar(_branding.CaminhoLogotipo);
        if (logo is not null)
            Logo.Source = logo;

        CampoServidor.Text = _branding.UrlServidor ?? string.Empty;

        // The license check starts only once the window has loaded, so its panels exist before
        // Mostrar touches them.
        Loaded += async (_, _) => await IniciarAsync();
    }

    /// <summary>
    /// Decide qual painel aparece: senha, criar senha ou ativação.
    /// </summary>
    private async Task IniciarAsync()
    {
        if (_somenteSenha)
        {
            // Veio de "Trocar senha": a licença já foi conferida antes.
            await MostrarSenhaAsync();
            return;
        }

        // The checking panel stays visible while ValidarAsync runs.
        Mostrar(PainelVerificando, "Bem-vindo", _branding.NomeEscritorio ?? string.Empty);

        var resultado = await _licenca.ValidarAsync(_versao);

        switch (resultado.Status)
        {
            // AtivaSemConexao lets the user in the same way as Ativa.
            case StatusLicenca.Ativa:
            case StatusLicenca.AtivaSemConexao:
                await MostrarSenhaAsync();
                break;

            case StatusLicenca.NaoAtivada:
                Mostrar(PainelAtivar, "Ativar o programa", "Primeiro acesso neste computador");
                break;

            case StatusLicenca.Revogada:
                Mostrar(PainelAtivar, "Ativar o programa", "Este computador precisa ser ativado novamente");
                // Must come after Mostrar, because Mostrar hides the message.
                Erro(resultado.Mensagem);
                break;

            default:
                // Sem licença válida e nunca foi: não tem como entrar.
                System.Windows.MessageBox.Show(this, resultado.Mensagem, _branding.NomeAplicativo,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Any other status ends the dialog with false after the message box is closed.
                DialogResult = false;
                break;
        }
    }

    /// <summary>
    /// Se ainda não existe senha, cria uma; se já existe, pede a senha.
    /// </summary>
    private async Task MostrarSenhaAsync()
    {
        var config = await ConfigAsync();
        // The shown office name falls back from the license's RazaoSocial to the branding name,
        // then to empty.
        var escritorio = _licenca.Atual?.RazaoSocial ?? _branding.NomeEscritorio ?? string.Empty;

        if (SenhaAcesso.Configurada(config))
        {
            Mostrar(PainelEntrar, "Digite sua senha", escritorio);
            CampoSenha.Focus();
        }
        else
        {
            Mostrar(PainelCriar, "Criar senha de acesso", escritorio);
            CampoEmail.Text = config.EmailRecuperacaoSenha ?? string.Empty;
            CampoNovaSenha.Focus();
        }
    }

    // ---------------------------------------------------------------------
    // Ativação
    // ---------------------------------------------------------------------

    private async void Ativar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CampoCodigo.Text))
        {
            Erro("Digite o código de ativação.");
            return;
        }

        await Ocupar(async () =>
        {
            // On success the flow goes on to create or enter the password; on failure the
            // service's message stays on the activation panel.
            var (ok, mensagem) = await _licenca.AtivarAsync(CampoServidor.Text, CampoCodigo.Text, _versao);

            if (!ok)
            {
                Erro(mensagem);
                return;
            }

            await MostrarSenhaAsync();
        });
    }

    // ---------------------------------------------------------------------
    // Criar senha (primeiro uso)
    // ---------------------------------------------------------------------

    private async void Criar_Click(object sender, RoutedEventArgs e)
    {
        var senha = CampoNovaSenha.Password;
        var erroForca = SenhaAcesso.ValidarForca(senha);
        if (erroForca is not null)
        {
            Erro(erroForca);
            return;
        }
        // Checked in this order: strength first, then the match, then the recovery e-mail; the
        // first failure is the only one shown.
        if (senha != CampoConfirmar.Password)
        {
            Erro("As duas senhas não são iguais.");
            return;
        }

        var email = CampoEmail.Text.Trim();
        if (!EmailValido(email))
        {
            Erro("Informe um e-mail válido: é para ele que vai o código se você esquecer a senha.");
            return;
        }

        await Ocupar(async () =>
        {
            await SalvarSenhaAsync(senha, email);
            // Reached only when SalvarSenhaAsync did not throw.
            DialogResult = true;
        });
    }

    // ---------------------------------------------------------------------
    // Entrar
    // ---------------------------------------------------------------------

    private void Senha_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            Entrar_Click(sender, e);
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        // Keeps Enter in the password box from sending a try while the button is disabled by the
        // lock.
        if (!BotaoEntrar.IsEnabled)
            return;

        var senha = CampoSenha.Password;

        await Ocupar(async () =>
        {
            var config = await ConfigAsync();

            // Runs off the UI thread so the window stays responsive while the check runs.
            var confere = await Task.Run(() => SenhaAcesso.Verificar(config, senha));

            if (confere)
            {
                DialogResult = true;
                return;
            }

            _erros++;
            // The box is cleared after each wrong try.
            CampoSenha.Password = string.Empty;

            if (_erros >= MaxErros)
            {
                // Trava curta: o suficiente para cortar tentativa automática de
                // quem alcançou a máquina, sem prender o escritório.
                Erro($"Senha incorreta {MaxErros} vezes. Aguarde 30 segundos ou use \"Esqueci minha senha\".");
                BotaoEntrar.IsEnabled = false;
                // The delay runs inside Ocupar, so the whole window stays disabled and busy for
                // these 30 seconds, not just the button.
                await Task.Delay(TimeSpan.FromSeconds(30));
                BotaoEntrar.IsEnabled = true;
                _erros = 0;
            }
            else
            {
                Erro($"Senha incorreta ({_erros} de {MaxErros}).");
            }
        });
    }

    // ---------------------------------------------------------------------
    // Esqueci a senha
    // ---------------------------------------------------------------------

    private async void Esqueci_Click(object sender, RoutedEventArgs e)
    {
        var config = await ConfigAsync();
        var email = config.EmailRecuperacaoSenha;

        // Recovery needs the e-mail saved when the password was created; without a valid one no
        // code is sent.
        if (!EmailValido(email))
        {
            Erro("Não há e-mail de recuperação cadastrado. Fale com o escritório de contabilidade.");
            return;
        }

        await Ocupar(async () =>
        {
            // A number from 0 to 999999 padded to six digits, so 42 becomes "000042".
            var codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

            var (ok, mensagem) = await _licenca.EnviarCodigoSenhaAsync(email, codigo);
            if (!ok)
            {
                Erro(mensagem);
                return;
            }

            // Hash, expiry and error count are set only after the e-mail was sent, so a failed
            // send leaves any earlier code as it was.
            _codigoHash = SHA256.HashData(Encoding.UTF8.GetBytes(codigo));
            _codigoExpiraUtc = DateTime.UtcNow.AddMinutes(15);
            _errosCodigo = 0;

            TextoRecuperar.Text = $"Enviamos um código de 6 dígitos para {SenhaAcesso.MascararEmail(email)}. " +
                                  "Ele vale por 15 minutos. Confira também a caixa de spam.";

            Mostrar(PainelRecuperar, "Criar nova senha", _licenca.Atual?.RazaoSocial ?? string.Empty);
            CampoCodigoEmail.Focus();
        });
    }

    private async void Recuperar_Click(object sender, RoutedEventArgs e)
    {
        // Any of three cases blocks the check: no code sent, more than 15 minutes since sending,
        // or five wrong codes already.
        if (_codigoHash is null || DateTime.UtcNow > _codigoExpiraUtc || _errosCodigo >= MaxErros)
        {
            Erro("Código vencido ou com tentativas demais. Volte e peça um novo código.");
            return;
        }

        var digitado = SHA256.HashData(Encoding.UTF8.GetBytes(CampoCodigoEmail.Text.Trim()));
        // Compares the hashes in constant time; the typed text is trimmed so stray spaces don't
        // fail a correct code.
        if (!CryptographicOperations.FixedTimeEquals(digitado, _codigoHash))
        {
            _errosCodigo++;
            Erro($"Código incorreto ({_errosCodigo} de {MaxErros}).");
            return;
        }

        // The code is checked before the new password, so a weak or unmatched password does not
        // count as a wrong code.
        var senha = CampoRecNova.Password;
        var erroForca = SenhaAcesso.ValidarForca(senha);
        if (erroForca is not null)
        {
            Erro(erroForca);
            return;
        }
        if (senha != CampoRecConfirmar.Password)
        {
            Erro("As duas senhas não são iguais.");
            return;
        }

        await Ocupar(async () =>
        {
            var config = await ConfigAsync();
            // Keeps the recovery e-mail already on file.
            await SalvarSenhaAsync(senha, config.EmailRecuperacaoSenha);
            _codigoHash = null;
            DialogResult = true;
        });
    }

    private async void Voltar_Click(object sender, RoutedEventArgs e)
        => await MostrarSenhaAsync();

    // ---------------------------------------------------------------------
    // Banco e telinha de espera
    // ---------------------------------------------------------------------

    private async Task<ConfiguracaoInstalacao> ConfigAsync()
    {
        // Each call opens and disposes its own context, so no entity is shared between calls.
        await using var db = await _fabrica.CreateDbContextAsync();
        // Makes sure the configuration row exists before it is read; SingleAsync still throws
        // unless exactly one row has IdUnico.
        await BancoDeDadosInicializador.GarantirConfiguracaoAsync(db);
        return await db.ConfiguracaoInstalacao.AsNoTracking()
            .SingleAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico);
    }

    private async Task SalvarSenhaAsync(string senha, string? email)
    {
        await using var db = await _fabrica.CreateDbContextAsync();
        // Read with tracking, so the changes Definir makes are saved by the SaveChangesAsync
        // below.
        var config = await db.ConfiguracaoInstalacao
            .SingleAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico);

        await Task.Run(() => SenhaAcesso.Definir(config, senha, email));

        db.Auditoria.Add(new RegistroAuditoria
        {
            Categoria = "Seguranca",
            Acao = "SenhaAcesso",
            Descricao = "Senha de acesso ao programa criada/alterada.",
            UsuarioWindows = Environment.UserName
        });

        // The new password and its audit record are saved in one call.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Shows exactly one of the five panels, sets the heading and hides any earlier message.
    /// </summary>
    private void Mostrar(System.Windows.FrameworkElement painel, string titulo, string subtitulo)
    {
        PainelVerificando.Visibility = painel == PainelVerificando ? Visibility.Visible : Visibility.Collapsed;
        PainelAtivar.Visibility = painel == PainelAtivar ? Visibility.Visible : Visibility.Collapsed;
        PainelCriar.Visibility = painel == PainelCriar ? Visibility.Visible : Visibility.Collapsed;
        PainelEntrar.Visibility = painel == PainelEntrar ? Visibility.Visible : Visibility.Collapsed;
        PainelRecuperar.Visibility = painel == PainelRecuperar ? Visibility.Visible : Visibility.Collapsed;

        Titulo.Text = titulo;
        Subtitulo.Text = subtitulo;
        Mensagem.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Null or whitespace hides the message line; any other text shows it.
    /// </summary>
    private void Erro(string? texto)
    {
        Mensagem.Text = texto ?? string.Empty;
        Mensagem.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Ocupar(Func<Task> acao)
    {
        // The old message is cleared first, so any error the action sets stays visible after it
        // ends.
        Erro(null);
        Ocupado.Visibility = Visibility.Visible;
        IsEnabled = false;
        try
        {
            await acao();
        }
        finally
        {
            // Runs even when the action throws, so the window is never left disabled.
            IsEnabled = true;
            Ocupado.Visibility = Visibility.Collapsed;
        }
    }

    private static bool EmailValido(string? s)
        => !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
