using System.Windows;
using System.Windows.Controls;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Página da área Clientes (tomadores) - master-detail.
/// </summary>
public partial class ClientesPage : Page
{
    public ClientesPage(ClientesViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        InitializeComponent();
        DataContext = vm;

        // Carrega a lista ao entrar na página; se a base está vazia, abre-se um novo cadastro.
        Loaded += async (_, _) =>
        {
            await vm.CarregarAsync();
            // A new entry opens only when loading leaves the list empty and nothing selected.
            if (vm.Selecionado is null && vm.Clientes.Count == 0)
            {
                vm.NovoCommand.Execute(null);
            }
        };
    }
}

/// <summary>
/// Linha da lista de clientes: prepara iniciais do avatar e o documento formatado.
/// </summary>
public sealed class ClienteItem(Tomador t)
{
    public Tomador Tomador { get; } = t;

    public string Nome => t.Nome;

    public string Iniciais
    {
        get
        {
            // Words of two letters or fewer and "LTDA" are skipped, so "Padaria Sao Jose LTDA"
            // gives "PS". No usable word gives "?".
            var partes = t.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length > 2 && !p.Equals("LTDA", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return partes.Length switch
            {
                0 => "?",
                1 => partes[0][..1].ToUpperInvariant(),
                _ => (partes[0][..1] + partes[1][..1]).ToUpperInvariant()
            };
        }
    }

    /// <summary>
    /// A missing or unparseable document shows "Sem CPF/CNPJ".
    /// </summary>
    public string Documento => t.Documento is not null
        && EmissorNFSe.Domain.ValueObjects.DocumentoFederal.TryParse(t.Documento, out var doc)
            ? (doc.IsCnpj ? "CNPJ " : "CPF ") + doc.Formatado()
            : "Sem CPF/CNPJ";

    public string Local => t.Endereco?.NomeMunicipio is { Length: > 0 } a
        ? a + "/" + t.Endereco.Uf
        : string.Empty;

    /// <summary>
    /// Incomplete when there is no address, the IBGE municipality code is not exactly 7 characters,
    /// or the street is blank.
    /// </summary>
    public bool EnderecoIncompleto =>
        !(t.Endereco is { CodigoMunicipioIbge.Length: 7 } e) || string.IsNullOrWhiteSpace(e.Logradouro);

    public string Busca => (t.Nome + " " + t.Documento).ToUpperInvariant();
}
