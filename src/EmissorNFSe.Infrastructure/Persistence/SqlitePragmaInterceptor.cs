using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace EmissorNFSe.Infrastructure.Persistence;

/// <summary>
/// Aplica os PRAGMAs de cada conexão aberta. journal_mode=WAL e synchronous NÃO são
/// configuráveis pela connection string.
/// </summary>
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// SQLite keeps foreign_keys and busy_timeout per connection, so they must be set again on each
    /// open. With busy_timeout=10000, SQLite waits up to 10 seconds on a locked database before it
    /// reports busy.
    /// </summary>
    private const string Pragmas =
        "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragmas;
        cmd.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragmas;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
