/*
 * Holds the desktop app's shared state as observable properties for binding: the active companies,
 * the selected company, the operating mode and the fiscal lock flags. RecarregarAsync fills this
 * state from the database. It reads the mode and lock from the single configuration row, then
 * reselects a company. Setting EmpresaAtual to a non-null value writes its id back to that row in
 * the background. Changes to either lock flag re-announce PodeConfigurar.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Estado global da aplicação WPF: configuração da instalação, empresa selecionada e janela de contexto.
/// Navegação entre páginas faz-se por tipo via <see cref="Navegar"/>.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no context outlives a
    /// call.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;

    public AppState(IDbContextFactory<EmissorDbContext> fabrica)
    {
        _fabrica = fabrica;
        Empresas = [];
        // A new instance starts in Cliente mode until RecarregarAsync reads the stored mode.
        Modo = ModoOperacao.Cliente;
    }

    public ObservableCollection<Empresa> Empresas { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomologacao), nameof(TemEmpresa))]
    public partial Empresa? EmpresaAtual { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEscritorio))]
    public partial ModoOperacao Modo { get; set; }

    [ObservableProperty]
    public partial bool TravaAtiva { get; set; }

    [ObservableProperty]
    public partial bool ContadorDesbloqueado { get; set; }

    public event EventHandler<Type>? NavegacaoSolicitada;

    public void Navegar(Type pagina) => NavegacaoSolicitada?.Invoke(this, pagina);

    public bool IsHomologacao => EmpresaAtual?.Ambiente == AmbienteFiscal.Homologacao;
    public bool IsEscritorio => Modo == ModoOperacao.Escritorio;
    public bool TemEmpresa => EmpresaAtual is not null;

    /// <summary>Indica se configurações avançadas podem ser acessadas.</summary>
    public bool PodeConfigurar => !TravaAtiva || ContadorDesbloqueado;

    public async Task RecarregarAsync()
    {
        await using var db = await _fabrica.CreateDbContextAsync();
        // Runs before the query so that SingleAsync, which throws unless exactly one row matches,
        // has its configuration row.
        await BancoDeDadosInicializador.GarantirConfiguracaoAsync(db);

        var cfg = await db.ConfiguracaoInstalacao.AsNoTracking()
            .SingleAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico);
        Modo = cfg.Modo;
        TravaAtiva = cfg.TravaFiscalAtiva;

        var lista = await db.Empresas.AsNoTracking()
            .Where(e => e.Ativa)
            .OrderBy(e => e.RazaoSocial)
            .ToListAsync();

        // The in-memory selection wins over the stored id. If company A is selected and B is
        // stored, A stays selected when still active; otherwise the first company by RazaoSocial
        // is chosen, or null when the list is empty.
        var selecionada = EmpresaAtual?.Id ?? cfg.EmpresaSelecionadaId;
        Empresas.Clear();
        foreach (var e in lista)
            Empresas.Add(e);

        EmpresaAtual = lista.FirstOrDefault(e => e.Id == selecionada) ?? lista.FirstOrDefault();
        // Raised explicitly because the setter raises nothing when the value is unchanged, for
        // example null to null.
        OnPropertyChanged(nameof(IsHomologacao));
    }

    public async Task<bool> DesbloquearAsync(string senha)
    {
        await using var db = await _fabrica.CreateDbContextAsync();
        var cfg = await db.ConfiguracaoInstalacao.AsNoTracking()
            .SingleAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico);

        // Reads the lock from the database rather than TravaAtiva. When the lock is off, any
        // password unlocks.
        ContadorDesbloqueado = !cfg.TravaFiscalAtiva || SenhaContadorHasher.Verificar(cfg, senha);
        return ContadorDesbloqueado;
    }

    partial void OnEmpresaAtualChanged(Empresa? value)
    {
        if (value is null) return;
        // Started without awaiting because the change hook is synchronous. A null selection is
        // never written, so the stored id survives clearing.
        _ = SalvarSelecaoAsync(value.Id);
    }

    private async Task SalvarSelecaoAsync(Guid id)
    {
        await using var db = await _fabrica.CreateDbContextAsync();
        // Issues a single UPDATE on the configuration row without loading or tracking it.
        await db.ConfiguracaoInstalacao
            .Where(c => c.Id == ConfiguracaoInstalacao.IdUnico)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.EmpresaSelecionadaId, id));
    }

    /// <summary>
    /// PodeConfigurar is computed, so it is re-announced whenever either of its inputs changes.
    /// </summary>
    partial void OnTravaAtivaChanged(bool value)
    {
        OnPropertyChanged(nameof(PodeConfigurar));
    }

    partial void OnContadorDesbloqueadoChanged(bool value)
    {
        OnPropertyChanged(nameof(PodeConfigurar));
    }
}
