/*
 * Drives the page for issuing an NFS-e for the company held in AppState. CarregarAsync fills the
 * client and active-service lists from a short-lived database context, and it runs again whenever
 * the current company changes. The form keeps a few values: the typed value text (parsed as pt-BR
 * currency), one of three competence months and a description template rendered into a preview.
 * EmitirAsync asks for confirmation and then calls EmissaoService, while PreVisualizarAsync builds
 * a PDF in a temp folder without issuing. The Emitindo and GerandoPrevia flags gate the commands,
 * and after a successful issue UltimaNota is the target of the WhatsApp, e-mail, PDF and print
 * commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Services;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

public sealed partial class EmitirViewModel : ObservableObject
{
    /// <summary>
    /// Used for parsing the typed value, formatting amounts and writing month names.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Every load creates its own context and disposes it when done, so no context outlives a call.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly EmissaoService _emissao;
    private readonly Dialogos _dialogos;
    private readonly ArmazenamentoDocumentos _armazenamento;
    private readonly AcoesNota _acoes;

    public AppState Estado { get; }
    public ObservableCollection<Tomador> Tomadores { get; } = [];
    public ObservableCollection<ServicoFavorito> Servicos { get; } = [];
    public ObservableCollection<OpcaoCompetencia> Competencias { get; } = [];
    public IReadOnlyList<string> Variaveis { get; } = DiscriminacaoTemplate.Variaveis;

    /// <summary>
    /// Changing the client re-evaluates both commands, and OnTomadorChanged may also switch Servico
    /// to the client's default.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeEmitir))]
    [NotifyCanExecuteChangedFor(nameof(EmitirCommand), nameof(PreVisualizarCommand))]
    private Tomador? _tomador;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeEmitir))]
    [NotifyCanExecuteChangedFor(nameof(EmitirCommand), nameof(PreVisualizarCommand))]
    private ServicoFavorito? _servico;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeEmitir), nameof(TotalFormatado))]
    [NotifyCanExecuteChangedFor(nameof(EmitirCommand), nameof(PreVisualizarCommand))]
    private string _valorTexto = string.Empty;

    /// <summary>
    /// An empty or invalid value counts as zero, so it shows "0,00". A value of 1234.5 shows
    /// "1.234,50".
    /// </summary>
    public string TotalFormatado => (Valor ?? 0m).ToString("N2", PtBr);

    [ObservableProperty]
    private OpcaoCompetencia? _competencia;

    [ObservableProperty]
    private string _discriminacao = string.Empty;

    [ObservableProperty]
    private string _previa = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContadorObservacoes))]
    private string _observacoes = string.Empty;

    /// <summary>
    /// Counts the raw text length, before NormalizarObservacoes runs.
    /// </summary>
    public string ContadorObservacoes => $"{Observacoes.Length} / {EmissaoService.MaximoObservacoes}";

    /// <summary>
    /// While true, PodeEmitir is false, so issuing and previewing are both disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EmitirCommand), nameof(PreVisualizarCommand))]
    private bool _emitindo;

    /// <summary>
    /// Set only after a successful issue. It is cleared when another note is cloned.
    /// </summary>
    [ObservableProperty]
    private NotaEmitida? _ultimaNota;

    public EmitirViewModel(
        AppState estado,
        IDbContextFactory<EmissorDbContext> fabrica,
        EmissaoService emissao,
        Dialogos dialogos,
        ArmazenamentoDocumentos armazenamento,
        AcoesNota acoes)
    {
        Estado = estado;
        _fabrica = fabrica;
        _emissao = emissao;
        _dialogos = dialogos;
        _armazenamento = armazenamento;
        _acoes = acoes;

        // The loop runs for i = 0, -1 and -2, giving the first day of the current month and of the
        // two before it. On 15 Jan 2025 this gives Jan 2025, Dec 2024 and Nov 2024, and "janeiro
        // de 2025" becomes "Janeiro de 2025".
        var hoje = DateOnly.FromDateTime(DateTime.Now);
        for (var i = 0; i >= -2; i--)
        {
            var periodo = new DateOnly(hoje.Year, hoje.Month, 1).AddMonths(i);
            var texto = periodo.ToString("MMMM 'de' yyyy", PtBr);
            Competencias.Add(new OpcaoCompetencia(periodo, char.ToUpperInvariant(texto[0]) + texto[1..]));
        }

        // This triggers OnCompetenciaChanged, so the preview is computed once even before any
        // description is set.
        Competencia = Competencias[0];
        // The constructor does not load lists itself. Loading happens on a company change or when
        // a caller invokes CarregarAsync.
        Estado.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.EmpresaAtual))
                await CarregarAsync();
        };
    }

    /// <summary>Valor digitado no formato brasileiro (1.234,56), com ou sem "R$".</summary>
    public decimal? Valor => decimal.TryParse(
        ValorTexto.Replace("R$", "", StringComparison.Ordinal).Trim(),
        NumberStyles.Currency,
        PtBr,
        out var v) && v > 0 ? v : null;

    /// <summary>
    /// A client is not required, so a note can be issued with no identified client.
    /// </summary>
    public bool PodeEmitir => Estado.TemEmpresa && Servico is not null && Valor is not null && !Emitindo;

    /// <summary>
    /// Fills template variables with today's date and the chosen competence, and uses today when no
    /// competence is selected.
    /// </summary>
    private void AtualizarPrevia()
        => Previa = DiscriminacaoTemplate.Aplicar(
            Discriminacao,
            DateOnly.FromDateTime(DateTime.Now),
            Competencia?.Valor ?? DateOnly.FromDateTime(DateTime.Now));

    /// <summary>
    /// The lists are cleared before the company check, so with no company both stay empty.
    /// </summary>
    public async Task CarregarAsync()
    {
        Tomadores.Clear();
        Servicos.Clear();

        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;

        await using var db = await _fabrica.CreateDbContextAsync();
        // The most recently billed clients come first, and ties are ordered by name.
        foreach (var t in await db.Tomadores.AsNoTracking()
                     .Where(t => t.EmpresaId == empresa.Id)
                     .OrderByDescending(t => t.UltimaEmissaoUtc)
                     .ThenBy(t => t.Nome)
                     .ToListAsync())
            Tomadores.Add(t);

        // Only active services are listed, in their configured order.
        foreach (var s in await db.ServicosFavoritos.AsNoTracking()
                     .Where(s => s.EmpresaId == empresa.Id && s.Ativo)
                     .OrderBy(s => s.Ordem)
                     .ToListAsync())
            Servicos.Add(s);

        // Keeps an existing selection. If the list is empty, Servico stays null and the commands
        // stay disabled.
        Servico ??= Servicos.FirstOrDefault();
    }

    /// <summary>
    /// Preenche o formulário com os dados de uma nota já emitida, para clonar em uma nova.
    /// Localiza tomador e serviço pelos IDs gravados na nota (ou casa pelo documento).
    /// </summary>
    public async Task PreencherDeAsync(NotaEmitida n)
    {
        ArgumentNullException.ThrowIfNull(n);
        await CarregarAsync();   // garante listas e padrões frescos por empresa

        // Tomador is set before Servico, so the client's default service that OnTomadorChanged
        // picks is replaced by the note's own. If neither the ID nor the document matches,
        // Tomador becomes null.
        Tomador = Tomadores.FirstOrDefault(t => t.Id == n.TomadorId)
                  ?? Tomadores.FirstOrDefault(t => t.Documento == n.TomadorDocumento);

        // If the note's service is not among the active ones, the current selection stays: the
        // client's default or the first service.
        Servico = Servicos.FirstOrDefault(s => s.Id == n.ServicoFavoritoId) ?? Servico;

        // Writing "N2" in pt-BR lets Valor parse it back unchanged; for example 1500 becomes
        // "1.500,00".
        ValorTexto = n.ValorServico.ToString("N2", PtBr);

        // Competência: usa a opção existente ou cria uma sintética para o mês da nota.
        var comp = Competencias.FirstOrDefault(c => c.Valor == n.Competencia);
        // A competence older than the three built-in months gets an extra option appended to the
        // list.
        if (comp is null)
        {
            var texto = n.Competencia.ToString("MMMM 'de' yyyy", PtBr);
            comp = new OpcaoCompetencia(n.Competencia, char.ToUpperInvariant(texto[0]) + texto[1..]);
            Competencias.Add(comp);
        }
        Competencia = comp;

        // This must come after Servico is set, because OnServicoChanged replaces Discriminacao
        // with the service template. A note with no description keeps that template.
        Discriminacao = n.DescricaoServico ?? Discriminacao;
        // Each stored " | " separator becomes a line break so the text can be edited.
        Observacoes = (n.InformacoesComplementares ?? string.Empty)
            .Replace(" | ", Environment.NewLine, StringComparison.Ordinal);
        UltimaNota = null;       // estado de resultado da emissão anterior
    }

    [RelayCommand(CanExecute = nameof(PodeEmitir))]
    private async Task EmitirAsync()
    {
        // Pattern matching captures non-null locals, so later changes to the properties cannot
        // affect this run.
        if (Estado.EmpresaAtual is not { } empresa || Servico is not { } servico || Valor is not { } valor)
            return;

        // The same normalized text goes into the summary and the request. Null means there are no
        // observations.
        var observacoes = EmissaoService.NormalizarObservacoes(Observacoes);
        var resumo = $"Cliente: {Tomador?.Nome ?? "(sem tomador identificado)"}\n" +
                     $"Serviço: {servico.Apelido}\n" +
                     $"Valor: {valor.ToString("C", PtBr)}\n" +
                     $"Competência: {Competencia?.Texto}\n\n{Previa}" +
                     (observacoes is null ? string.Empty : $"\n\nObservações: {observacoes}");

        // A missing competence falls back to DateOnly.MinValue, which is always before the start
        // date, so the warning shows.
        if (servico.RequerRevisaoIbsCbs)
        {
            var competencia = Competencia?.Valor ?? DateOnly.MinValue;
            if (competencia < EmissaoService.InicioObrigatoriedadeIbsCbs)
                resumo += "\n\n⚠ Este serviço ainda não teve o IBS/CBS revisado pelo escritório. " +
                          "A nota sairá sem o grupo IBS/CBS (aceito no ano de teste de 2026).";
        }

        // The title tells the user when the environment is homologation.
        var ok = await _dialogos.ConfirmarAsync(
            Estado.IsHomologacao ? "Emitir nota de TESTE (homologação)?" : "Emitir NFS-e?",
            resumo, "Emitir");
        if (!ok) return;

        Emitindo = true;
        try
        {
            var resultado = await _emissao.EmitirAsync(new PedidoEmissao
            {
                EmpresaId = empresa.Id,
                ServicoFavoritoId = servico.Id,
                TomadorId = Tomador?.Id,
                Valor = valor,
                Discriminacao = Discriminacao,
                Competencia = Competencia?.Valor,
                InformacoesComplementares = observacoes
            });

            // On success the value and observations are cleared, while the client, service and
            // description stay for the next note. An empty value also disables the commands.
            if (resultado.Sucesso)
            {
                UltimaNota = resultado.Nota;
                _dialogos.Sucesso("NFS-e autorizada",
                    $"Nota nº {resultado.Nota!.NumeroNFSe} emitida e enviada ao escritório.");
                ValorTexto = string.Empty;
                Observacoes = string.Empty;
            }
            else if (resultado.Mensagem is { } m)
            {
                await _dialogos.ErroFiscalAsync(m);
            }
        }
        finally
        {
            // Runs even if issuing throws, so the commands are re-enabled.
            Emitindo = false;
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreVisualizarCommand))]
    private bool _gerandoPrevia;

    /// <summary>
    /// Preview also waits for any preview already running, on top of the issuing conditions.
    /// </summary>
    private bool PodePreVisualizar() => PodeEmitir && !GerandoPrevia;

    /// <summary>
    /// Monta o DANFSe da nota em andamento, sem enviar nada à SEFIN nem gravar nota.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PodePreVisualizar))]
    private async Task PreVisualizarAsync()
    {
        if (Estado.EmpresaAtual is not { } empresa || Servico is not { } servico || Valor is not { } valor)
            return;

        GerandoPrevia = true;
        try
        {
            // Sends the same request as issuing but skips the confirmation dialog.
            var resultado = await _emissao.PreverAsync(new PedidoEmissao
            {
                EmpresaId = empresa.Id,
                ServicoFavoritoId = servico.Id,
                TomadorId = Tomador?.Id,
                Valor = valor,
                Discriminacao = Discriminacao,
                Competencia = Competencia?.Valor,
                InformacoesComplementares = EmissaoService.NormalizarObservacoes(Observacoes)
            });

            if (resultado.Pdf is not null)
            {
                var pasta = Path.Combine(Path.GetTempPath(), "EmissorNFSe-previas");
                Directory.CreateDirectory(pasta);
                // Removes previews created more than a day ago. Files that cannot be deleted, such
                // as ones still open in a viewer, are skipped.
                foreach (var antigo in Directory.EnumerateFiles(pasta, "*.pdf")
                             .Where(f => File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddDays(-1)))
                {
                    try { File.Delete(antigo); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }

                // The name has one-second resolution, so two previews in the same second write to
                // the same file.
                var caminho = Path.Combine(pasta, $"Previa-SEM-VALOR-FISCAL-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
                await File.WriteAllBytesAsync(caminho, resultado.Pdf);
                Abrir(caminho);
            }
            else if (resultado.Mensagem is { } m)
            {
                await _dialogos.ErroFiscalAsync(m);
            }
        }
        finally
        {
            GerandoPrevia = false;
        }
    }

    [RelayCommand]
    private async Task EnviarWhatsAppAsync()
    {
        // Uses the client selected now, and prefers its WhatsApp number over its phone.
        if (UltimaNota is not null)
            await _acoes.WhatsAppAsync(UltimaNota, Tomador?.WhatsApp ?? Tomador?.Telefone);
    }

    [RelayCommand]
    private async Task EnviarEmailAsync()
    {
        if (UltimaNota is not null)
            await _acoes.EmailAsync(UltimaNota, Tomador?.Email);
    }

    [RelayCommand]
    private async Task AbrirPdfAsync()
    {
        // Does nothing when there is no note or the PDF could not be produced.
        if (await CaminhoPdfUltimaAsync() is { } p) Abrir(p);
    }

    [RelayCommand]
    private async Task ImprimirAsync()
    {
        if (UltimaNota is not null)
            await _acoes.ImprimirAsync(UltimaNota);
    }

    /// <summary>Garante o DANFSe da última nota em disco e devolve o caminho.</summary>
    private async Task<string?> CaminhoPdfUltimaAsync()
    {
        if (UltimaNota is not { } nota) return null;

        // Builds the DANFSe from stored data if it is not on disk. A null result means it could
        // not be built, and the user is warned.
        var caminho = await NotasViewModelBase.GarantirDanfseAsync(nota, _armazenamento, _fabrica);
        if (caminho is null)
            _dialogos.Aviso("PDF indisponível", "Não foi possível montar o DANFSe a partir do XML desta nota.");
        return caminho;
    }

    /// <summary>
    /// UseShellExecute makes the file open in the program associated with its type.
    /// </summary>
    internal static void Abrir(string alvo) => Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true });

    /// <summary>
    /// Switches only when the client's default service is among the loaded active services.
    /// Otherwise the current choice stays.
    /// </summary>
    partial void OnTomadorChanged(Tomador? value)
    {
        if (value?.ServicoFavoritoPadraoId is { } idPadrao
            && Servicos.FirstOrDefault(s => s.Id == idPadrao) is { } padrao)
            Servico = padrao;
    }

    partial void OnServicoChanged(ServicoFavorito? value)
    {
        // Any change of service replaces the description with that service's template, dropping
        // manual edits.
        Discriminacao = value?.DescricaoModelo ?? string.Empty;
        if (value is not null && Tomador?.ServicoFavoritoPadraoId is null && string.IsNullOrEmpty(ValorTexto))
            ValorTexto = string.Empty;
    }

    /// <summary>
    /// The preview depends on the competence date, so it is recomputed here.
    /// </summary>
    partial void OnCompetenciaChanged(OpcaoCompetencia? value) => AtualizarPrevia();

    /// <summary>
    /// Recomputes the preview text from the edited template.
    /// </summary>
    partial void OnDiscriminacaoChanged(string value) => AtualizarPrevia();
}
