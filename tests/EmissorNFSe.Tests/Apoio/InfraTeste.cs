/*
 * Builds the application's real infrastructure container over a fresh temporary data folder and
 * creates the database synchronously in the constructor, so each test gets an isolated store that
 * Dispose removes.
 */
using EmissorNFSe.Infrastructure;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EmissorNFSe.Tests.Apoio;

/// <summary>A infraestrutura como o programa a monta (AddInfraestrutura), numa pasta de dados nova, com o banco criado.</summary>
public sealed class InfraTeste : IDisposable
{
    public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "emissor-teste-" + Guid.NewGuid().ToString("N"));
    public IServiceCollection Colecao { get; } = new ServiceCollection();
    public ServiceProvider Servicos { get; }

    public InfraTeste()
    {
        Colecao.AddLogging();
        Colecao.AddInfraestrutura(new CaminhosAplicativo("EmissorNFSe", Pasta));
        Servicos = Colecao.BuildServiceProvider();
        BancoDeDadosInicializador.InicializarAsync(Servicos.GetRequiredService<IDbContextFactory<EmissorDbContext>>())
            .GetAwaiter().GetResult();
    }

    public T Get<T>() where T : notnull => Servicos.GetRequiredService<T>();
    /// <summary>
    /// Returns a new context on every call; the caller owns and disposes it.
    /// </summary>
    public EmissorDbContext Db() => Get<IDbContextFactory<EmissorDbContext>>().CreateDbContext();

    public void Dispose()
    {
        Servicos.Dispose();
        // Clearing the SQLite pools releases pooled connections still holding the database file,
        // so Directory.Delete can remove the folder. An IOException that remains is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}
