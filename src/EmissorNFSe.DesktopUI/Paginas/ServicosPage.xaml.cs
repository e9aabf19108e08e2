using System.Windows;
using System.Windows.Controls;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using Wpf.Ui.Controls;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Página de serviços favoritos. Code-behind restrito a UI: não carrega
/// dados de negócio além do que o ViewModel já expõe, não executa SQL, não chama
/// serviços de domínio diretamente, não calcula imposto.
/// </summary>
public partial class ServicosPage : Page
{
    public ServicosPage(ServicosViewModel vm, Dialogos dialogos)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;
        // Sem empresa autorizada, o guard fecha o conteúdo e a lista não é carregada.
        Loaded += async (_, _) =>
        {
            // The guard receives Conteudo so it can close it; the list loads only when ExigirAsync
            // returns true.
            if (await GuardaContador.ExigirAsync(vm.Estado, dialogos, Conteudo)) await vm.CarregarAsync();
        };
        // A company change reloads the list directly, without passing through the guard again.
        vm.Estado.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.EmpresaAtual)) await vm.CarregarAsync();
        };
    }
}

/// <summary>Opção código/texto para os combos de valores (setor público, suspensão...).</summary>
public sealed record OpcaoCodigo(int Codigo, string Texto);

/// <summary>Linha da tabela de serviços favoritos, com rótulos de exibição amigáveis.</summary>
public sealed class LinhaServico
{
    /// <summary>
    /// The display labels are computed on each read from the wrapped favourite, so they follow its
    /// current values.
    /// </summary>
    public LinhaServico(ServicoFavorito s)
    {
        Servico = s;
    }

    public ServicoFavorito Servico { get; }
    public string Apelido => Servico.Apelido;
    public string Codigo => Servico.CodigoTributacaoNacional;

    // Sem o marcador de revisão IBS/CBS, o serviço aparece como revisado.
    public string Revisao => Servico.RequerRevisaoIbsCbs ? "⚠ Revisar IBS/CBS" : "✓ Revisado";

    public string Situacao => Servico.Ativo ? "Ativo" : "Inativo";
}
