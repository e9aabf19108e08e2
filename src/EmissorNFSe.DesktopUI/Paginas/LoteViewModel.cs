/*
 * Backs a batch-issuing page for the current company. It loads the company's clients, active
 * favourite services, recurring contracts and up to 500 newest batch items into observable lists.
 * Its commands add or toggle contracts, queue the month's recurring invoices, import a spreadsheet
 * and issue pending items. Each command returns early when Estado.EmpresaAtual is null, and every
 * command that reaches the database ends by calling CarregarAsync so the lists match it. The view
 * model's own queries each open a short-lived context from the factory.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Escritorio;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

public sealed partial class LoteViewModel(
    AppState estado,
    IDbContextFactory<EmissorDbContext> fabrica,
    LoteEmissaoService lote,
    Dialogos dialogos) : ObservableObject
{
    /// <summary>
    /// Used to parse NovoValor as currency, so "1.234,56" or "R$ 1.234,56" both read as 1234.56.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public AppState Estado { get; } = estado;
    public ObservableCollection<ItemLoteEmissao> Itens { get; } = [];
    public ObservableCollection<LinhaContrato> Contratos { get; } = [];
    public ObservableCollection<Tomador> Tomadores { get; } = [];
    public ObservableCollection<ServicoFavorito> Servicos { get; } = [];

    [ObservableProperty] public partial Tomador? NovoTomador { get; set; }
    [ObservableProperty] public partial ServicoFavorito? NovoServico { get; set; }
    [ObservableProperty] public partial string NovoValor { get; set; } = string.Empty;
    [ObservableProperty] public partial string NovoDia { get; set; } = "1";
    [ObservableProperty] public partial bool Ocupado { get; set; }
    [ObservableProperty] public partial string Progresso { get; set; } = string.Empty;
    [ObservableProperty] public partial LinhaContrato? ContratoSelecionado { get; set; }

    /// <summary>Counts the loads, so only the latest one fills the lists.</summary>
    private int _carga;

    public async Task CarregarAsync()
    {
        // The increment happens before the lists are cleared, and the local copy is compared with
        // the field after each await.
        var carga = ++_carga;
        Itens.Clear(); Contratos.Clear(); Tomadores.Clear(); Servicos.Clear();
        var e = Estado.EmpresaAtual;
        // With no company selected the lists stay empty.
        if (e is null) return;
        await using var db = await fabrica.CreateDbContextAsync();

        var tomadores = await db.Tomadores.AsNoTracking().Where(t => t.EmpresaId == e.Id).OrderBy(t => t.Nome).ToListAsync();
        var servicos = await db.ServicosFavoritos.AsNoTracking().Where(s => s.EmpresaId == e.Id && s.Ativo).OrderBy(s => s.Ordem).ToListAsync();
        // After each query: a load started while this one awaited has cleared the lists and fills them instead.
        if (carga != _carga) return;
        tomadores.ForEach(Tomadores.Add);
        servicos.ForEach(Servicos.Add);

        // Contract lines take names from the lists already fetched; a contract whose client is
        // missing or whose service is inactive, and so absent from servicos, shows "?".
        var contratos = await db.ContratosRecorrentes.AsNoTracking().Where(c => c.EmpresaId == e.Id).ToListAsync();
        if (carga != _carga) return;
        foreach (var c in contratos)
            Contratos.Add(new LinhaContrato(c, tomadores.FirstOrDefault(t => t.Id == c.TomadorId)?.Nome ?? "?",
                servicos.FirstOrDefault(s => s.Id == c.ServicoFavoritoId)?.Apelido ?? "?"));

        // Newest first and capped at 500, so older items never appear and are not counted by
        // ProcessarAsync.
        var itens = await db.LoteEmissao.AsNoTracking().Where(i => i.EmpresaId == e.Id)
                     .OrderByDescending(i => i.CriadoEmUtc).Take(500).ToListAsync();
        if (carga != _carga) return;
        foreach (var i in itens)
            Itens.Add(i);

        // Keeps a service the user already picked; otherwise defaults to the first active one by
        // Ordem, or stays null when there is none.
        NovoServico ??= Servicos.FirstOrDefault();
    }

    [RelayCommand]
    private async Task AdicionarContratoAsync()
    {
        var empresa = Estado.EmpresaAtual;
        // Example: NovoValor "0" or NovoDia "29" both fail and show the warning; "150,00" with day
        // "10" passes.
        if (empresa is null || NovoTomador is null || NovoServico is null
            || !decimal.TryParse(NovoValor, NumberStyles.Currency, PtBr, out var valor) || valor <= 0
            || !int.TryParse(NovoDia, out var dia) || dia is < 1 or > 28)
        {
            dialogos.Aviso("Contrato incompleto", "Escolha cliente e serviço, informe o valor e um dia entre 1 e 28.");
            return;
        }
        await using var db = await fabrica.CreateDbContextAsync();
        db.ContratosRecorrentes.Add(new ContratoRecorrente
        {
            EmpresaId = empresa.Id, TomadorId = NovoTomador.Id, ServicoFavoritoId = NovoServico.Id,
            Valor = valor, DiaEmissao = dia, Inicio = DateOnly.FromDateTime(DateTime.Today)
        });
        await db.SaveChangesAsync();
        // Only the value is reset, so client, service and day stay filled for the next contract.
        NovoValor = string.Empty;
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task AlternarContratoAsync()
    {
        var contrato = ContratoSelecionado;
        if (contrato is null) return;
        await using var db = await fabrica.CreateDbContextAsync();
        // Writes straight to the database without loading the row; the new value is the inverse of
        // Ativo as seen at the last load.
        await db.ContratosRecorrentes.Where(x => x.Id == contrato.Contrato.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Ativo, !contrato.Contrato.Ativo));
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task GerarRecorrentesAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;
        // Competence is the first day of the current month, e.g. any day in March gives 1 March.
        var competencia = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        var gerados = await lote.GerarRecorrentesAsync(empresa.Id, competencia);
        dialogos.Sucesso("Faturamento recorrente",
            gerados > 0 ? $"{gerados} nota(s) do mês colocadas na fila." : "Nenhum contrato novo a faturar neste mês.");
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ImportarPlanilhaAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Planilha (*.xlsx;*.csv)|*.xlsx;*.csv",
            Title = "Planilha: CNPJ/CPF, Nome, Valor, Serviço, Competência, Discriminação"
        };
        if (dlg.ShowDialog() != true) return;

        var res = await lote.ImportarPlanilhaAsync(empresa.Id, dlg.FileName);
        var msg = $"{res.Importados} nota(s) na fila · {res.JaExistentes} já importada(s) antes · {res.TomadoresCriados} cliente(s) novo(s).";
        if (res.Erros.Count > 0)
            msg += "\n\nLinhas com problema:\n" + string.Join("\n", res.Erros.Take(15).Select(x => $"Linha {x.Linha}: {x.Motivo}"));
        await dialogos.AlertaAsync("Planilha importada", msg);
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ProcessarAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;
        // Items in Falhou count as pending alongside Rascunho. The count covers only the items
        // loaded on screen.
        var pendentes = Itens.Count(i => i.Status is StatusItemLote.Rascunho or StatusItemLote.Falhou);
        // With nothing pending it returns without asking; otherwise it asks for confirmation,
        // adding the HOMOLOGAÇÃO marker in that mode.
        if (pendentes == 0 || !await dialogos.ConfirmarAsync("Emitir lote",
            $"Emitir {pendentes} nota(s) pendente(s) de {empresa.RazaoSocial}{(Estado.IsHomologacao ? " (HOMOLOGAÇÃO)" : "")}?",
            "Emitir lote")) return;

        Ocupado = true;
        // The finally clears the busy flag and progress text and reloads even when processing
        // throws.
        try
        {
            // Progress<T> runs its callback on the context captured here, so Progresso is updated
            // on the UI thread, e.g. "3/10" followed by the current item.
            var res = await lote.ProcessarAsync(empresa.Id, new Progress<ProgressoLote>(p => Progresso = $"{p.Processados}/{p.Total} {p.Atual}"));
            await dialogos.AlertaAsync("Lote concluído",
                $"{res.Emitidas} emitida(s) · {res.Rejeitadas} rejeitada(s) · {res.AguardandoGoverno} aguardando o governo (serão conferidas na próxima execução, sem duplicar).");
        }
        finally { Ocupado = false; Progresso = string.Empty; await CarregarAsync(); }
    }
}
