using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Comportamento comum das telas de notas escrituradas (emitidas e tomadas): recarrega a lista ao
/// trocar empresa ou competência, filtra pelo que é evidência de imposto e abre o documento da nota
/// (PDF que temos guardado, ou montado a partir do XML).
/// </summary>
public abstract partial class NotasViewModelBase : ObservableObject
{
    /// <summary>Formatação monetária e numérica no padrão brasileiro, para qualquer cultura do sistema.</summary>
    protected static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    protected readonly IDbContextFactory<EmissorDbContext> Fabrica;
    protected readonly Servicos.Dialogos Dialogos;
    private readonly ArmazenamentoDocumentos _armazenamento;

    /// <summary>Consulta as notas da empresa na competência informada.</summary>
    protected abstract Task<List<NotaFiscalBase>> ConsultarAsync(EmissorDbContext db, Guid empresaId, DateOnly competencia);

    /// <summary>Nome da lista, usado no nome do arquivo e no título da exportação.</summary>
    protected abstract string NomeLista { get; }

    protected NotasViewModelBase(
        Servicos.AppState estado,
        IDbContextFactory<EmissorDbContext> fabrica,
        Servicos.Dialogos dialogos,
        ArmazenamentoDocumentos armazenamento)
    {
        Estado = estado;
        Fabrica = fabrica;
        Dialogos = dialogos;
        _armazenamento = armazenamento;

        var hoje = DateOnly.FromDateTime(DateTime.Now);
        // Thirteen months are offered: the current month first, then the twelve before it.
        for (var i = 0; i > -13; i--)
        {
            // Starting from day 1 keeps AddMonths from clamping the day at month ends, so every
            // option is the first of its month.
            var mes = new DateOnly(hoje.Year, hoje.Month, 1).AddMonths(i);
            Competencias.Add(new OpcaoCompetencia(mes, mes.ToString("MM/yyyy", PtBr)));
        }
        // Setting Competencia fires OnCompetenciaChanged and starts a load, so Estado and Fabrica
        // must already be assigned above.
        Competencia = Competencias[0];

        // A change of company reloads the list for the same month.
        Estado.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(Servicos.AppState.EmpresaAtual))
                await CarregarAsync();
        };
    }

    /// <summary>Estado compartilhado do aplicativo (empresa atual).</summary>
    public Servicos.AppState Estado { get; }

    public ObservableCollection<LinhaNota> Linhas { get; } = [];
    public ObservableCollection<OpcaoCompetencia> Competencias { get; } = [];

    [ObservableProperty] public partial OpcaoCompetencia? Competencia { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AbrirPdfCommand), nameof(AbrirXmlCommand))]
    public partial LinhaNota? Selecionada { get; set; }

    /// <summary>Hook para a tela atualizar o que depende da seleção (ex.: o painel de detalhe).</summary>
    protected virtual void AoMudarSelecao() { }

    /// <summary>
    /// The filters are applied in memory after the query, so any filter or month change reloads
    /// everything. The returned task is discarded.
    /// </summary>
    partial void OnCompetenciaChanged(OpcaoCompetencia? value) => _ = CarregarAsync();
    partial void OnBuscaChanged(string value) => _ = CarregarAsync();
    partial void OnSoComRetencaoChanged(bool value) => _ = CarregarAsync();
    partial void OnOcultarCanceladasChanged(bool value) => _ = CarregarAsync();
    partial void OnSelecionadaChanged(LinhaNota? value) => AoMudarSelecao();

    /// <summary>Counts the loads, so only the latest one fills the list.</summary>
    private int _carga;

    [RelayCommand]
    public async Task CarregarAsync()
    {
        var carga = ++_carga;
        // With no company or no month there is nothing to query, so the list is emptied.
        if (Estado.EmpresaAtual is not { } empresa || Competencia is null)
        {
            Linhas.Clear();
            return;
        }
        await using var db = await Fabrica.CreateDbContextAsync();
        // The search trims Busca and ignores case. It matches any part of the provider, taker,
        // number and document fields joined with spaces.
        var notas = (await ConsultarAsync(db, empresa.Id, Competencia.Valor))
            .Where(n => !SoComRetencao || n.PossuiRetencao)
            .Where(n => !OcultarCanceladas || n.Escrituravel)
            .Where(n =>
                string.IsNullOrWhiteSpace(Busca) ||
                (n.PrestadorNome + " " + n.TomadorNome + " " + n.NumeroNFSe + " " + n.PrestadorDocumento + " " + n.TomadorDocumento)
                    .Contains(Busca.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.DataEmissaoUtc)
            .ToList();
        // A load started while this one awaited (other filters, month or company) fills the list instead.
        if (carga != _carga) return;

        // Detach the old rows first so discarded rows stop calling AtualizarMarcadas. Ticks do not
        // survive a reload.
        foreach (var antiga in Linhas) antiga.PropertyChanged -= LinhaAlterada;
        Linhas.Clear();
        foreach (var n in notas)
        {
            var linha = new LinhaNota(n);
            linha.PropertyChanged += LinhaAlterada;
            Linhas.Add(linha);
        }
        // Marks, the summary and the export commands' enabled state follow the rebuilt list.
        AtualizarMarcadas();

        // Totals count only notes that have an access key and are escrituráveis; an issuing attempt
        // (no key yet) counts in none. With 5 such notes and 1 not escriturável, the text reads
        // "4 nota(s) válida(s)" and "1 cancelada(s)/substituída(s)".
        var comChave = notas.Where(n => n.ChaveAcesso != null).ToList();
        var validas = comChave.Where(n => n.Escrituravel).ToList();
        Totais = $"{validas.Count} nota(s) válida(s) · {validas.Sum(n => n.ValorServico).ToString("C", PtBr)}" +
            (validas.Any(n => n.PossuiRetencao) ? $" · Retenções: {validas.Sum(n => n.TotalRetido).ToString("C", PtBr)}" : string.Empty) +
            (comChave.Count > validas.Count ? $" · {comChave.Count - validas.Count} cancelada(s)/substituída(s)" : string.Empty);
    }

    [ObservableProperty] public partial string Busca { get; set; } = string.Empty;
    [ObservableProperty] public partial string Totais { get; set; } = string.Empty;
    [ObservableProperty] public partial bool SoComRetencao { get; set; }
    [ObservableProperty] public partial bool OcultarCanceladas { get; set; }

    /// <summary>Quantas linhas estão marcadas na lista (recalculado a cada alteração na marcação).</summary>
    [ObservableProperty] public partial int QuantidadeMarcadas { get; set; }

    /// <summary>Resumo do que será exportado: quantidade e valor das notas marcadas.</summary>
    [ObservableProperty] public partial string ResumoMarcadas { get; set; } = "Nenhuma nota marcada";

    private void LinhaAlterada(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LinhaNota.Marcada)) AtualizarMarcadas();
    }

    private void AtualizarMarcadas()
    {
        var marcadas = Linhas.Where(l => l.Marcada).Select(l => l.Nota).ToList();
        QuantidadeMarcadas = marcadas.Count;
        // The count includes every marked row, but the value sums only the escrituráveis with an
        // access key among them.
        ResumoMarcadas = marcadas.Count == 0
            ? "Nenhuma nota marcada"
            : $"{marcadas.Count} marcada(s) · {marcadas.Where(n => n.Escrituravel && n.ChaveAcesso != null).Sum(n => n.ValorServico).ToString("C", PtBr)}";
        // Both export commands use TemMarcadas, which reads QuantidadeMarcadas, so they must be
        // re-queried after each change.
        ExportarExcelCommand.NotifyCanExecuteChanged();
        ExportarZipCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Marca todas as linhas exibidas (respeitando os filtros atuais).</summary>
    [RelayCommand]
    private void MarcarTodas()
    {
        // Only rows that pass the current filters are touched. Each change raises PropertyChanged,
        // which recalculates the summary once per row.
        foreach (var linha in Linhas) linha.Marcada = true;
    }

    [RelayCommand]
    private void DesmarcarTodas()
    {
        foreach (var linha in Linhas) linha.Marcada = false;
    }

    private bool TemMarcadas() => QuantidadeMarcadas > 0;

    // ---------------------------------------------------------------------
    // Exportação das notas marcadas: planilha (Excel) e pacote com XML+PDF+planilha (ZIP).
    // ---------------------------------------------------------------------

    /// <summary>Nome de arquivo sugerido no diálogo de salvar, com empresa e competência.</summary>
    private string NomeBaseExportacao()
    {
        var empresa = Estado.EmpresaAtual?.Documento ?? "empresa";
        var aba = NomeLista;
        // Without a month, the name ends in an empty month segment.
        return $"NFSe_{aba}_{empresa}_{Competencia?.Valor:yyyy-MM}";
    }

    private string TituloExportacao() =>
        $"NFS-e {NomeLista} — {Estado.EmpresaAtual?.RazaoSocial} ({Estado.EmpresaAtual?.Documento}) — competência {Competencia?.Valor:MM/yyyy}";

    private static string? PerguntarDestino(string nomeSugerido, string filtro, string extensao)
    {
        var dialogo = new SaveFileDialog
        {
            FileName = nomeSugerido,
            Filter = filtro,
            DefaultExt = extensao,
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        return dialogo.ShowDialog() == true ? dialogo.FileName : null;
    }

    /// <summary>
    /// The /select switch opens Explorer with the file already highlighted.
    /// </summary>
    private static void MostrarNoExplorer(string caminho) => Abrir("explorer.exe", $"/select,\"{caminho}\"");

    [RelayCommand(CanExecute = nameof(TemMarcadas))]
    private async Task ExportarExcelAsync()
    {
        // The marked notes are captured before the dialog opens.
        var notas = Linhas.Where(l => l.Marcada).Select(l => l.Nota).ToList();
        var destino = PerguntarDestino(NomeBaseExportacao() + ".xlsx", "Planilha do Excel (*.xlsx)|*.xlsx", ".xlsx");
        if (destino is null) return;
        try
        {
            // The spreadsheet is built off the UI thread. Only IOException is turned into a
            // warning.
            var bytes = await Task.Run(() => Infrastructure.Documentos.ExportacaoNotas.GerarPlanilha(TituloExportacao(), notas));
            await File.WriteAllBytesAsync(destino, bytes);
            MostrarNoExplorer(destino);
            Dialogos.Sucesso("Planilha gerada", $"{notas.Count} nota(s) exportada(s) para {Path.GetFileName(destino)}.");
        }
        catch (IOException ex)
        {
            Dialogos.Aviso("Não foi possível salvar", $"Feche o arquivo se ele estiver aberto no Excel e tente de novo.\n\n{ex.Message}");
        }
    }

    [RelayCommand(CanExecute = nameof(TemMarcadas))]
    private async Task ExportarZipAsync()
    {
        var notas = Linhas.Where(l => l.Marcada).Select(l => l.Nota).ToList();
        var destino = PerguntarDestino(NomeBaseExportacao() + ".zip", "Arquivo compactado (*.zip)|*.zip", ".zip");
        if (destino is null) return;
        try
        {
            // Garante que cada nota tenha o DANFSe (monta a partir do XML quando ainda não existe).
            var itens = new List<Infrastructure.Documentos.ExportacaoNotas.ItemZip>();
            foreach (var n in notas)
            {
                // This may write a new PDF and update the database, one note after another.
                var pdf = await GarantirDanfseAsync(n, _armazenamento, Fabrica);
                // An XML whose file is missing is passed as null, the same as having no XML.
                var xml = n.CaminhoXml is not null && _armazenamento.Existe(n.CaminhoXml) ? _armazenamento.Absoluto(n.CaminhoXml) : null;
                itens.Add(new Infrastructure.Documentos.ExportacaoNotas.ItemZip(n, xml, pdf));
            }
            var planilha = Infrastructure.Documentos.ExportacaoNotas.GerarPlanilha(TituloExportacao(), notas);
            var quantidade = await Task.Run(() => Infrastructure.Documentos.ExportacaoNotas.GerarZip(destino, itens, planilha, NomeBaseExportacao() + ".xlsx"));
            // Notes with neither XML nor PDF appear only in the spreadsheet inside the ZIP.
            var semArquivos = itens.Count(i => i.CaminhoXml is null && i.CaminhoPdf is null);
            MostrarNoExplorer(destino);
            Dialogos.Sucesso("ZIP gerado",
                $"{notas.Count} nota(s): {quantidade} arquivo(s) XML/PDF + planilha em {Path.GetFileName(destino)}." +
                (semArquivos > 0 ? $"\n{semArquivos} nota(s) sem XML/PDF (ex.: tentativas rejeitadas) aparecem só na planilha." : string.Empty));
        }
        catch (IOException ex)
        {
            Dialogos.Aviso("Não foi possível salvar", $"Confira se o arquivo não está aberto e se há espaço na pasta escolhida.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// A PDF can be opened from the XML alone, because GarantirDanfseAsync can build it.
    /// </summary>
    private bool TemPdf() => Selecionada?.Nota is { } n && (n.CaminhoPdf is not null || n.CaminhoXml is not null);
    private bool TemXml() => Selecionada?.Nota is { CaminhoXml: not null };

    /// <summary>
    /// Abre o documento da nota: o PDF/DANFSe que está guardado ou, sem ele, o DANFSe montado
    /// a partir do XML.
    /// </summary>
    [RelayCommand(CanExecute = nameof(TemPdf))]
    private async Task AbrirPdfAsync()
    {
        var nota = Selecionada!.Nota;
        var arquivo = await GarantirDanfseAsync(nota, _armazenamento, Fabrica);
        if (arquivo is null)
        {
            Dialogos.Aviso("PDF indisponível", "Não foi possível montar o DANFSe a partir do XML desta nota.");
            return;
        }
        EmitirViewModel.Abrir(arquivo);
    }

    /// <summary>
    /// Devolve o caminho completo do PDF da nota, montando-o a partir do XML quando ainda não existe.
    /// Grava o caminho de volta no banco.
    /// </summary>
    internal static async Task<string?> GarantirDanfseAsync(NotaFiscalBase nota, ArmazenamentoDocumentos armazenamento, IDbContextFactory<EmissorDbContext> fabrica)
    {
        // A stored PDF is returned as is and never regenerated.
        if (armazenamento.Existe(nota.CaminhoPdf!)) return armazenamento.Absoluto(nota.CaminhoPdf!);

        string? caminho = null;
        if (armazenamento.Existe(nota.CaminhoXml!) && nota.ChaveAcesso is not null)
        {
            try
            {
                // The PDF goes beside its XML, named by the access key, as the other DANFSe writers do.
                var pdf = Infrastructure.Documentos.DanfseLocal.GerarDoArquivo(armazenamento.Absoluto(nota.CaminhoXml!), nota.Situacao);
                if (pdf is not null)
                    caminho = await armazenamento.SalvarBytesAsync(Path.GetDirectoryName(nota.CaminhoXml) ?? string.Empty,
                        ArmazenamentoDocumentos.NomeArquivoNota(nota.ChaveAcesso, "pdf"), pdf);
            }
            catch (Exception)
            {
                caminho = null;
            }
        }

        // The path is saved only after the PDF file has been written.
        if (caminho is null) return null;
        await using var db = await fabrica.CreateDbContextAsync();
        // The row is updated by Id without loading it, and the nota in memory keeps its old
        // CaminhoPdf. Any type other than NotaEmitida goes to NotasTomadas.
        if (nota is NotaEmitida)
            await db.NotasEmitidas.Where(n => n.Id == nota.Id).ExecuteUpdateAsync(s => s.SetProperty(n => n.CaminhoPdf, caminho));
        else
            await db.NotasTomadas.Where(n => n.Id == nota.Id).ExecuteUpdateAsync(s => s.SetProperty(n => n.CaminhoPdf, caminho));
        return armazenamento.Absoluto(caminho);
    }

    [RelayCommand(CanExecute = nameof(TemXml))]
    private void AbrirXml()
    {
        Abrir("explorer.exe", $"/select,\"{_armazenamento.Absoluto(Selecionada!.Nota.CaminhoXml)}\"");
    }

    /// <summary>
    /// UseShellExecute lets the shell resolve explorer.exe and the file association.
    /// </summary>
    private static void Abrir(string programa, string argumentos) =>
        Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = true });
}
