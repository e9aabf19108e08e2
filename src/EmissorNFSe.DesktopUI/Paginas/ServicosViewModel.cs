/*
 * Backs a page that lists the current company's favourite services and lets the user edit one of
 * them in a form. CarregarAsync loads the list and picks a selection. Each selection change runs
 * OnSelecionadoChanged, which decodes the stored tax-rule JSON into the form's string and bool
 * properties. SalvarAsync parses and range-checks those strings and may ask for confirmation
 * through Dialogos. It then rebuilds the rule, clears the review flag, writes an audit record,
 * saves, and reloads through CarregarAsync. Decimals are shown and parsed with pt-BR culture, so
 * the comma is the decimal separator.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Revisão dos serviços favoritos da empresa — principalmente dos que chegaram "em branco" da troca de
/// layout (não foram copiados de notas antigas): falta definir o tributo aplicável (ME/EPP do Simples).
/// O serviço revisado passa a alimentar corretamente o Cadastro de NFS-e.
/// </summary>
public sealed partial class ServicosViewModel : ObservableObject
{
    /// <summary>
    /// Shared by display formatting and parsing so a value round-trips, e.g. 2.5m is shown as
    /// "2,50" and "2,50" parses back to 2.5.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Each operation creates its own context and disposes it when done; no context outlives a
    /// call.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly Dialogos _dialogos;

    public ServicosViewModel(AppState estado, IDbContextFactory<EmissorDbContext> fabrica, Dialogos dialogos)
    {
        _fabrica = fabrica;
        _dialogos = dialogos;
        Estado = estado;
        // Codes 1 to 3. The first entry is the fallback when a stored code matches no option, and
        // code 1 is the default when saving with nothing chosen.
        TiposRetencaoIss = new[]
        {
            new OpcaoCodigo(1, "Não retido"),
            new OpcaoCodigo(2, "Retido pelo tomador"),
            new OpcaoCodigo(3, "Retido pelo intermediário"),
        };
    }

    public AppState Estado { get; }
    public ObservableCollection<LinhaServico> Servicos { get; } = [];
    public IReadOnlyList<OpcaoCodigo> TiposRetencaoIss { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemSelecao))]
    public partial LinhaServico? Selecionado { get; set; }

    [ObservableProperty] public partial string Apelido { get; set; } = string.Empty;
    [ObservableProperty] public partial string CodigoNacional { get; set; } = string.Empty;
    [ObservableProperty] public partial string CodigoNbs { get; set; } = string.Empty;
    [ObservableProperty] public partial string Descricao { get; set; } = string.Empty;
    [ObservableProperty] public partial string AliquotaIss { get; set; } = string.Empty;
    [ObservableProperty] public partial OpcaoCodigo? RetencaoIss { get; set; }
    [ObservableProperty] public partial string PercentualSimples { get; set; } = string.Empty;
    [ObservableProperty] public partial string CstIbsCbs { get; set; } = string.Empty;
    [ObservableProperty] public partial string ClassTrib { get; set; } = string.Empty;
    [ObservableProperty] public partial string IndicadorOperacao { get; set; } = string.Empty;
    [ObservableProperty] public partial bool ConsumidorFinal { get; set; }
    [ObservableProperty] public partial bool Ativo { get; set; } = true;
    [ObservableProperty] public partial string Origem { get; set; } = string.Empty;
    public bool TemSelecao => Selecionado is not null;

    public async Task CarregarAsync()
    {
        // The id is captured before the list is cleared so the same service can be found again
        // among the freshly loaded rows.
        var id = Selecionado?.Servico.Id;
        Servicos.Clear();
        var e = Estado.EmpresaAtual;
        // With no current company the list stays empty and Selecionado is left as it was.
        if (e is null) return;
        await using var db = await _fabrica.CreateDbContextAsync();
        // Rows are read untracked for display only; SalvarAsync re-reads the row by Id in its own
        // context before changing it.
        foreach (var s in await db.ServicosFavoritos.AsNoTracking()
                     .Where(s => s.EmpresaId == e.Id).OrderBy(s => s.Ordem).ToListAsync())
            Servicos.Add(new LinhaServico(s));
        // Mantém a seleção anterior; senão prefere o primeiro que PRECISA de revisão.
        Selecionado = Servicos.FirstOrDefault(s => s.Servico.Id == id)
                   ?? Servicos.FirstOrDefault(s => s.Servico.RequerRevisaoIbsCbs)
                   ?? Servicos.FirstOrDefault();
    }

    partial void OnSelecionadoChanged(LinhaServico? value)
    {
        // A null selection leaves the form fields holding the last service's values.
        if (value is null) return;
        var s = value.Servico;
        var r = RegraTributaria.FromJson(s.RegraTributariaJson);
        Apelido = s.Apelido;
        CodigoNacional = s.CodigoTributacaoNacional;
        CodigoNbs = s.CodigoNbs ?? string.Empty;
        Descricao = s.DescricaoModelo;
        // "0.00##" keeps two to four decimals: 2.5 becomes "2,50" and 2.1234 becomes "2,1234"; a
        // missing rate becomes an empty field.
        AliquotaIss = r.AliquotaIss?.ToString("0.00##", PtBr) ?? string.Empty;
        // A code outside 1 to 3 falls back to "Não retido".
        RetencaoIss = TiposRetencaoIss.FirstOrDefault(t => t.Codigo == r.TipoRetencaoIssqn) ?? TiposRetencaoIss[0];
        PercentualSimples = r.PercentualTotalTributosSimples?.ToString("0.00", PtBr) ?? string.Empty;
        CstIbsCbs = r.IbsCbs?.Cst ?? string.Empty;
        ClassTrib = r.IbsCbs?.ClassificacaoTributaria ?? string.Empty;
        IndicadorOperacao = r.IbsCbs?.CodigoIndicadorOperacao ?? string.Empty;
        // Only IndicadorFinal equal to 1 ticks the box; any other value, or no IBS/CBS group,
        // unticks it.
        ConsumidorFinal = r.IbsCbs?.IndicadorFinal == 1;
        Ativo = s.Ativo;
        // A null VersaoOrigem marks rules entered in the app; otherwise the layout they were
        // imported from is shown.
        var origem = r.VersaoOrigem is null ? "Regras cadastradas no aplicativo." : $"Regras importadas de nota no layout {r.VersaoOrigem}.";
        Origem = origem + (s.RequerRevisaoIbsCbs ? " IBS/CBS ainda não revisado." : " Revisado.");
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        var sel = Selecionado;
        // Users without configuration rights get no message; the save simply does nothing.
        if (sel is null || !Estado.PodeConfigurar) return;

        // The code must be exactly six ASCII digits; leading or trailing spaces count toward the
        // length and are rejected.
        if (string.IsNullOrWhiteSpace(Apelido) || CodigoNacional.Length != 6 ||
            !CodigoNacional.All(char.IsAsciiDigit))
        {
            _dialogos.Aviso("Dados inválidos", "Informe o apelido e o código de tributação nacional com 6 dígitos.");
            return;
        }

        decimal? aliquota = null;
        if (!string.IsNullOrWhiteSpace(AliquotaIss))
        {
            // The "%" sign is stripped first, so "2,5%" is accepted. Bounds are inclusive (0 to
            // 5), and an empty field saves a null rate.
            if (!decimal.TryParse(AliquotaIss.Replace("%", "", StringComparison.Ordinal),
                    NumberStyles.Number, PtBr, out var valor) || valor is < 0 or > 5)
            {
                _dialogos.Aviso("Alíquota inválida", "A alíquota do ISS deve estar entre 0 e 5%.");
                return;
            }
            aliquota = valor;
        }

        // An empty percentage is saved as null. For an ME/EPP company it first needs the user's
        // confirmation, and declining aborts the save.
        decimal? percentualSimples = null;
        if (!string.IsNullOrWhiteSpace(PercentualSimples))
        {
            if (!decimal.TryParse(PercentualSimples.Replace("%", "", StringComparison.Ordinal),
                    NumberStyles.Number, PtBr, out var valor) || valor is <= 0 or >= 100)
            {
                _dialogos.Aviso("Percentual inválido",
                    "O percentual aproximado de tributos do Simples deve ser maior que 0 e menor que 100 (ex.: 6,00).");
                return;
            }
            // Bounds are exclusive. The value is rounded to two decimals away from zero, so 6,005
            // is stored as 6,01.
            percentualSimples = decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
        }
        else if (Estado.EmpresaAtual?.OpcaoSimplesNacional == OpcaoSimplesNacional.MeEpp &&
                 !await _dialogos.ConfirmarAsync("Sem % de tributos do Simples?",
                     "A empresa é ME/EPP do Simples Nacional: sem o percentual aproximado de tributos do Simples, " +
                     "a emissão deste serviço fica bloqueada (o governo recusa com E0712).\n\nSalvar mesmo assim?",
                     "Salvar"))
            return;

        // The three IBS/CBS fields are all-or-nothing; counting the filled ones decides between
        // full validation, rejection and the empty-group path.
        var preenchidos = new[] { CstIbsCbs, ClassTrib, IndicadorOperacao }
            .Count(x => !string.IsNullOrWhiteSpace(x));
        // One or two filled fields are always rejected. With all three filled, the trimmed lengths
        // must be 3, 6 and 6, all ASCII digits.
        if (preenchidos is > 0 and < 3 ||
            (preenchidos == 3 && (CstIbsCbs.Trim().Length != 3 || ClassTrib.Trim().Length != 6 ||
             IndicadorOperacao.Trim().Length != 6 || !(CstIbsCbs.Trim() + ClassTrib.Trim() + IndicadorOperacao.Trim())
                 .All(char.IsAsciiDigit))))
        {
            _dialogos.Aviso("IBS/CBS incompleto", "Preencha CST (3 dígitos), cClassTrib (6 dígitos) e indicador de operação (6 dígitos), ou deixe os três em branco.");
            return;
        }
        var semIbsCbs = preenchidos == 0;
        // Leaving the group empty also asks for confirmation; the month quoted comes from
        // EmissaoService.InicioObrigatoriedadeIbsCbs.
        if (semIbsCbs && !await _dialogos.ConfirmarAsync("Salvar sem IBS/CBS?",
                $"As notas deste serviço sairão sem o grupo IBS/CBS. Isso é aceito durante o ano de teste, mas será bloqueado a partir da competência {EmissaoService.InicioObrigatoriedadeIbsCbs:MM/yyyy}.\n\nMarcar como revisado mesmo assim?",
                "Marcar revisado"))
            return;

        await using var db = await _fabrica.CreateDbContextAsync();
        // SingleAsync throws if the row no longer exists, and that exception is not caught here.
        var s = await db.ServicosFavoritos.SingleAsync(x => x.Id == sel.Servico.Id);
        // The `with` copy keeps every rule property the form does not edit, as read from the
        // stored JSON. The IbsCbs group becomes null when all three fields are blank.
        var regra = RegraTributaria.FromJson(s.RegraTributariaJson) with
        {
            AliquotaIss = aliquota,
            TipoRetencaoIssqn = RetencaoIss?.Codigo ?? 1,
            PercentualTotalTributosSimples = percentualSimples,
            IbsCbs = semIbsCbs ? null : new RegraIbsCbs
            {
                Cst = CstIbsCbs.Trim(),
                ClassificacaoTributaria = ClassTrib.Trim(),
                CodigoIndicadorOperacao = IndicadorOperacao.Trim(),
                IndicadorFinal = ConsumidorFinal ? 1 : 0
            }
        };

        s.Apelido = Apelido.Trim();
        s.CodigoTributacaoNacional = CodigoNacional.Trim();
        s.CodigoNbs = string.IsNullOrWhiteSpace(CodigoNbs) ? null : CodigoNbs.Trim();
        s.DescricaoModelo = Descricao.Trim();
        s.RegraTributariaJson = regra.ToJson();
        // Clearing the flag makes the reload show "Revisado" and stops this service from being
        // preferred by the auto-selection in CarregarAsync.
        s.RequerRevisaoIbsCbs = false;
        s.Ativo = Ativo;
        // The `!` on IbsCbs holds because, when semIbsCbs is false, the group was just built.
        db.Auditoria.Add(new Domain.Entities.RegistroAuditoria
        {
            EmpresaId = s.EmpresaId,
            Categoria = "Configuracao",
            Acao = "ServicoRevisado",
            Descricao = $"Serviço '{s.Apelido}' revisado: ISS {aliquota?.ToString("0.00", PtBr) ?? "-"}%, " +
                        $"tributos SN {percentualSimples?.ToString("0.00", PtBr) ?? "-"}%, retenção {regra.TipoRetencaoIssqn}, " +
                        $"IBS/CBS {(semIbsCbs ? "não informado" : $"CST {regra.IbsCbs!.Cst} / {regra.IbsCbs.ClassificacaoTributaria}")}",
            UsuarioWindows = Environment.UserName
        });
        // The service update and its audit record are written in the same SaveChanges call.
        await db.SaveChangesAsync();
        _dialogos.Sucesso("Serviço revisado", s.Apelido);
        // The reload re-selects this service through its captured id, refreshing the form from the
        // stored row.
        await CarregarAsync();
    }
}
