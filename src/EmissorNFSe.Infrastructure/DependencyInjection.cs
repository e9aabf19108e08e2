using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.FiscalEngine.OpenAc;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Escritorio;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Malote.Canais;
using EmissorNFSe.Infrastructure.Onboarding;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EmissorNFSe.Infrastructure;

/// <summary>
/// Registro da camada de infraestrutura. Consome o contrato do Domain
/// (IRelogio, ICertificadoService, ISecretProtector...) e os caminhos da
/// máquina — recebidos do host, que é onde vivem os paths do ambiente.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DependencyInjection
{
    /// <summary>
    /// Registra a infraestrutura. Os caminhos da máquina (<see cref="CaminhosAplicativo"/>)
    /// precisam ser conhecidos antes — o container de DI nasce no host, depois
    /// dos caminhos. O DbContext é registrado como fábrica para uso em worker e UI
    /// sem compartilhar instâncias de contexto entre threads.
    /// </summary>
    public static IServiceCollection AddInfraestrutura(
        this IServiceCollection services,
        CaminhosAplicativo caminhos)
    {
        // A null argument fails here, before any folder or registration is touched.
        ArgumentNullException.ThrowIfNull(caminhos);
        // This runs before the container exists, so anything resolved later can count on the
        // folder layout already being in place.
        caminhos.GarantirEstrutura();

        services.AddSingleton(caminhos);
        services.AddSingleton<IRelogio, RelogioSistema>();
        // DPAPI com escopo do usuário atual.
        services.AddSingleton<ISecretProtector>(_ => new DpapiSecretProtector());
        services.AddSingleton<ICertificadoService, CertificadoService>();

        services.AddSingleton<SqlitePragmaInterceptor>();
        // The factory is a singleton so singleton services, such as the workers and the UI, can
        // take it. Each CreateDbContext call gives a fresh context that is never shared across
        // threads.
        services.AddDbContextFactory<EmissorDbContext>(
        (sp, options) =>
        {
            options.UseSqlite(
                caminhos.ConnectionString,
                sqlite => sqlite.CommandTimeout(30));
            // The interceptor comes from the provider, so the one singleton instance is attached
            // to every context the factory creates.
            options.AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>());
        },
        ServiceLifetime.Singleton);
        services.AddScoped<NumeracaoDpsRepository>();
        services.AddSingleton(new FiscalEngineOptions());
        services.AddSingleton<INfseNacionalGateway, OpenAcNfseNacionalGateway>();
        services.AddSingleton<IXmlOnboardingService, XmlOnboardingService>();
        // Code that uses this client must ask IHttpClientFactory for this exact name.
        services.AddHttpClient(WebhookCanal.NomeHttpClient);
        services.AddSingleton<ArmazenamentoDocumentos>();
        services.AddSingleton<ResumoCompetenciaService>();
        // All three channels resolve together through IEnumerable<ICanalEntrega>, in this order. A
        // single ICanalEntrega would resolve to the last one, WebhookCanal.
        services.AddSingleton<ICanalEntrega, PastaNuvemCanal>();
        services.AddSingleton<ICanalEntrega, EmailCanal>();
        services.AddSingleton<ICanalEntrega, WebhookCanal>();
        services.AddSingleton<MaloteProcessador>();
        services.AddSingleton<CompartilhamentoNotaService>();
        services.AddSingleton<LicencaService>();
        services.AddSingleton<AccountingSyncService>();
        // The hosted service is taken from the singleton registration so the background loop and
        // injected users share one instance. AddHostedService<T> alone would build a second
        // instance.
        services.AddHostedService(sp => sp.GetRequiredService<AccountingSyncService>());
        services.AddSingleton<SincronizacaoAdnService>();
        services.AddSingleton<AdnSyncBackgroundService>();
        services.AddHostedService(sp => sp.GetRequiredService<AdnSyncBackgroundService>());
        // Tradução única das rejeições, com rejeicoes.json ao lado do executável
        // como fonte de verdade.
        services.AddSingleton(_ => FiscalErrorTranslator.CarregarArquivo(
            Path.Combine(AppContext.BaseDirectory, "rejeicoes.json")));
        // The translator is built on first resolution, not at registration time.
        services.AddSingleton<EmissaoService>();
        services.AddSingleton<EventosService>();
        services.AddSingleton<LoteEmissaoService>();
        services.AddSingleton<PainelCarteiraService>();

        // Contexto por escopo, criado pela fábrica.
        services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<EmissorDbContext>>().CreateDbContext());

        return services;
    }
}
