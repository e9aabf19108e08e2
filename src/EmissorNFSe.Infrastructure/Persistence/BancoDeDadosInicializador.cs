using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Persistence;

/// <summary>
/// Executado no startup (nunca dentro de uma transação). Aplica migrations e
/// garante a linha de configuração da instalação.
/// </summary>
public static class BancoDeDadosInicializador
{
    public static async Task InicializarAsync(IDbContextFactory<EmissorDbContext> fabrica, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fabrica);
        await using var db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Migrations run first so the tables used by the patch and the configuration query exist.
        // Characters 9–10 of Competencia are the day, so "yyyy-MM-15" becomes "yyyy-MM-01".
        await db.Database.MigrateAsync(ct).ConfigureAwait(false);

        // Patch retroativo de dados: competências legadas passam a apontar para o dia 01.
        // Idempotente: roda a qualquer tempo (mantém ano e mês, troca apenas o dia).
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE NotasTomadas SET Competencia = substr(Competencia, 1, 8) || '01' WHERE substr(Competencia, 9, 2) <> '01';" +
            "UPDATE NotasEmitidas SET Competencia = substr(Competencia, 1, 8) || '01' WHERE substr(Competencia, 9, 2) <> '01';",
            ct).ConfigureAwait(false);

        await GarantirConfiguracaoAsync(db, ct).ConfigureAwait(false);
    }

    public static async Task GarantirConfiguracaoAsync(EmissorDbContext db, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The single row keyed by IdUnico is inserted only when absent, so repeated startups never
        // add a second one. The machine name is recorded only on that first insert.
        if (!await db.ConfiguracaoInstalacao.AnyAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico, ct).ConfigureAwait(false))
        {
            db.ConfiguracaoInstalacao.Add(new ConfiguracaoInstalacao
            {
                Id = ConfiguracaoInstalacao.IdUnico,
                IdentificadorMaquina = Environment.MachineName
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }
}
