/*
 * EF Core context for the emitter: it exposes one set per entity, applies shared decimal and
 * DateTime converters, and loads every entity configuration in the assembly. Both SaveChanges
 * overrides call CarimbarDatas before the base save. That call sets the audit timestamps on
 * tracked Entidade rows and gives each modified ControleNsu a new Versao. Raw SQL does not go
 * through SaveChanges, so it gets none of this stamping.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Persistence.Conversores;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Persistence;

public sealed class EmissorDbContext : DbContext
{
    public EmissorDbContext(DbContextOptions<EmissorDbContext> options) : base(options) { }

    public DbSet<Empresa> Empresas => Set<Empresa>();
    public DbSet<CertificadoDigital> Certificados => Set<CertificadoDigital>();
    public DbSet<SerieDps> SeriesDps => Set<SerieDps>();
    public DbSet<ServicoFavorito> ServicosFavoritos => Set<ServicoFavorito>();
    public DbSet<Tomador> Tomadores => Set<Tomador>();
    public DbSet<NotaEmitida> NotasEmitidas => Set<NotaEmitida>();
    public DbSet<NotaTomada> NotasTomadas => Set<NotaTomada>();
    public DbSet<EventoFiscal> EventosFiscais => Set<EventoFiscal>();
    public DbSet<ControleNsu> ControlesNsu => Set<ControleNsu>();
    public DbSet<AccountingSyncQueueItem> AccountingSyncQueue => Set<AccountingSyncQueueItem>();
    public DbSet<CanalEntregaConfig> CanaisEntrega => Set<CanalEntregaConfig>();
    public DbSet<ConfiguracaoInstalacao> ConfiguracaoInstalacao => Set<ConfiguracaoInstalacao>();
    public DbSet<RegistroAuditoria> Auditoria => Set<RegistroAuditoria>();
    public DbSet<ContratoRecorrente> ContratosRecorrentes => Set<ContratoRecorrente>();
    public DbSet<ItemLoteEmissao> LoteEmissao => Set<ItemLoteEmissao>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // These conventions cover every decimal and DateTime property in the model, so single
        // entity configurations need not declare the converters.
        configurationBuilder.Properties<decimal>().HaveConversion<DecimalEscaladoConverter>();
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Aplica todas as configurações (IEntityTypeConfiguration) do assembly.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(EmissorDbContext).Assembly);
    }

    /// <summary>
    /// In EF Core the parameterless SaveChanges overload calls this one, so it also stamps dates
    /// before the write.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        CarimbarDatas();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        CarimbarDatas();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void CarimbarDatas()
    {
        // All rows in one save share one UtcNow read, so an inserted row gets the same CriadoEmUtc
        // and AtualizadoEmUtc.
        var agora = DateTime.UtcNow;
        // Only entries typed as Entidade are visited. Unchanged and Deleted entries keep their
        // stored timestamps.
        foreach (var entrada in ChangeTracker.Entries<Entidade>())
        {
            if (entrada.State == EntityState.Added)
            {
                entrada.Entity.CriadoEmUtc = agora;
                entrada.Entity.AtualizadoEmUtc = agora;
            }
            else if (entrada.State == EntityState.Modified)
                entrada.Entity.AtualizadoEmUtc = agora;
        }

        // Concorrência otimista em ControleNsu: qualquer alteração gera um Versao novo.
        foreach (var entrada in ChangeTracker.Entries<ControleNsu>())
            if (entrada.State == EntityState.Modified)
                entrada.Entity.Versao = Guid.NewGuid();
    }
}
