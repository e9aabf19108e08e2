/*
 * Turns per-company portfolio rows into grid-ready text and drives the accountant's portfolio
 * screen. The view model loads rows for a chosen month through the panel service, syncs every
 * company through the national-environment service and then reloads, exports a month package to a
 * folder, and opens the selected company. Loads share a counter, so that only the newest one fills
 * the grid. The Ocupado flag and the Status text are set around each long action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Escritorio;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Read-only adapter over one LinhaCarteira; Dados returns the wrapped row so actions can reach its
/// identifiers.
/// </summary>
public sealed class LinhaCarteiraUi
{
    private readonly LinhaCarteira linha;
    public LinhaCarteiraUi(LinhaCarteira linha) => this.linha = linha;
    public LinhaCarteira Dados => linha;
    public string Empresa => linha.RazaoSocial;
    public string Documento => linha.Documento;
    /// <summary>
    /// Any environment other than Producao is shown as Homologação.
    /// </summary>
    public string Ambiente => linha.Ambiente == Domain.Enums.AmbienteFiscal.Producao ? "Produção" : "Homologação";
    public string Certificado => linha.Certificado;
    public string FarolCert => Cor(linha.FarolCertificado);
    /// <summary>
    /// The UTC time is shown in local time, e.g. "05/03 14:30 · &lt;status&gt;"; a null time shows
    /// "Nunca".
    /// </summary>
    public string Sincronizacao => linha.UltimaSincronizacaoUtc is { } d
        ? $"{d.ToLocalTime():dd/MM HH:mm} · {linha.StatusSincronizacao}" : "Nunca";
    public string FarolSync => Cor(linha.FarolSincronizacao);
    public int Emitidas => linha.Emitidas;
    public int Tomadas => linha.Tomadas;
    public int Canceladas => linha.Canceladas;
    /// <summary>
    /// Zero or negative retentions give an empty cell; positive ones use pt-BR currency format.
    /// </summary>
    public string Retencoes => linha.RetencoesTomadas > 0
        ? linha.RetencoesTomadas.ToString("C", PtBr) : "";
    /// <summary>
    /// Only nonzero counts are kept, so FalhasMalote 2 and PendentesLote 0 give "2 envio(s) com
    /// falha", and both zero give an empty string.
    /// </summary>
    public string Pendencias => string.Join(" · ",
        new[] { linha.FalhasMalote > 0 ? $"{linha.FalhasMalote} envio(s) com falha" : null,
                linha.PendentesLote > 0 ? $"{linha.PendentesLote} no lote" : null }.Where(x => x is not null));

    /// <summary>
    /// Any light other than Verde or Amarelo falls through to red.
    /// </summary>
    private static string Cor(Farol f) => f switch
    {
        Farol.Verde => "#2E7D32",
        Farol.Amarelo => "#B7791F",
        _ => "#B42318"
    };
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

/// <summary>Visão do contador: todas as empresas, farol de situação e ações em lote.</summary>
public sealed partial class CarteiraViewModel : ObservableObject
{
    private readonly PainelCarteiraService painel;
    private readonly SincronizacaoAdnService adn;
    private readonly Dialogos dialogos;

    public CarteiraViewModel(AppState estado, PainelCarteiraService painel, SincronizacaoAdnService adn, Dialogos dialogos)
    {
        this.painel = painel;
        this.adn = adn;
        this.dialogos = dialogos;
        Estado = estado;
        Linhas = [];
        // Thirteen month options, each on day 1: index 0 is the current month and index 12 the
        // same month a year earlier, labelled MM/yyyy.
        Competencias = new ObservableCollection<OpcaoCompetencia>(Enumerable.Range(0, 13)
            .Select(i =>
            {
                var d = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-i);
                return new OpcaoCompetencia(d, d.ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            }));
    }

    public AppState Estado { get; }
    public ObservableCollection<LinhaCarteiraUi> Linhas { get; }
    public ObservableCollection<OpcaoCompetencia> Competencias { get; }

    [ObservableProperty]
    private OpcaoCompetencia? competencia;

    [ObservableProperty] private bool ocupado;
    [ObservableProperty] private string status = string.Empty;
    [ObservableProperty] private LinhaCarteiraUi? selecionada;

    /// <summary>
    /// Picking another month reloads the grid; a failed load reaches the app's error handler.
    /// </summary>
    async partial void OnCompetenciaChanged(OpcaoCompetencia? value) => await CarregarAsync();

    /// <summary>Counts the loads, so only the latest one fills the grid.</summary>
    private int _carga;

    [RelayCommand]
    public async Task CarregarAsync()
    {
        // Assigning here raises OnCompetenciaChanged, which starts a nested load that takes
        // counter 1 before this line takes 2, so the nested result is discarded.
        Competencia ??= Competencias[0];
        // The counter must be incremented before the await so that any later call invalidates this
        // one.
        var carga = ++_carga;
        Linhas.Clear();
        var itens = await painel.CarregarAsync(Competencia.Valor);
        // A load started while this one awaited (the first month being set, another month
        // picked) fills the grid instead.
        if (carga != _carga) return;
        foreach (var l in itens)
        {
            Linhas.Add(new LinhaCarteiraUi(l));
        }
        // Yellow and red certificate lights both count as problems.
        var problemas = Linhas.Count(l => l.Dados.FarolCertificado != Farol.Verde);
        Status = $"{Linhas.Count} empresa(s) · {Linhas.Sum(l => l.Emitidas)} emitidas · {Linhas.Sum(l => l.Tomadas)} tomadas"
            + (problemas > 0 ? $" · ⚠ {problemas} certificado(s) vencendo/ausente(s)" : string.Empty);
    }

    [RelayCommand]
    private async Task SincronizarTodasAsync()
    {
        Ocupado = true;
        Status = "Sincronizando toda a carteira no Ambiente Nacional…";
        try
        {
            var r = await adn.SincronizarTodasAsync(true, CancellationToken.None);
            // The grid is reloaded before the dialog so it already shows the synced data.
            await CarregarAsync();
            // A company counts as pending when its result carries a non-null Erro.
            var erros = r.Count(x => x.Erro is not null);
            dialogos.Sucesso("Carteira sincronizada",
                $"{r.Sum(x => x.NotasEmitidas)} emitida(s), {r.Sum(x => x.NotasTomadas)} tomada(s) e {r.Sum(x => x.Eventos)} evento(s) novos."
                + (erros > 0 ? $" {erros} empresa(s) com pendência (veja o farol)." : ""));
        }
        finally
        {
            // Runs even if the sync or the reload throws; the exception still propagates.
            Ocupado = false;
        }
    }

    [RelayCommand]
    private async Task ExportarAsync()
    {
        // With no month chosen, the export silently does nothing.
        if (Competencia is null)
        {
            return;
        }
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta de destino do pacote " + Competencia.Texto + " (importação no sistema contábil)"
        };
        // Cancelling the folder picker returns before Ocupado is set.
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Ocupado = true;
        try
        {
            var (empresas, arquivos) = await painel.ExportarCarteiraAsync(Competencia.Valor, dlg.FolderName);
            dialogos.Sucesso("Pacote gerado", $"{empresas} empresa(s), {arquivos} arquivo(s) em {dlg.FolderName}");
            EmitirViewModel.Abrir(dlg.FolderName);
        }
        finally
        {
            Ocupado = false;
        }
    }

    [RelayCommand]
    private void AbrirEmpresa()
    {
        if (Selecionada is { } l)
        {
            // If no company matches the Id, EmpresaAtual becomes null.
            Estado.EmpresaAtual = Estado.Empresas.FirstOrDefault(e => e.Id == l.Dados.EmpresaId);
        }
    }
}
