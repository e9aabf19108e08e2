using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace EmissorNFSe.Infrastructure.Persistence;

/// <summary>
/// Reserva de número DPS em transação CURTA e atômica: nunca dentro
/// de transação que envolva HTTP. O incremento é feito num único
/// <c>UPDATE ... RETURNING</c>.
/// </summary>
public sealed class NumeracaoDpsRepository
{
    private readonly EmissorDbContext _db;
    public NumeracaoDpsRepository(EmissorDbContext db) => _db = db;

    /// <summary>Reserva o próximo número da série e o devolve.</summary>
    public async Task<long> ReservarProximoNumeroAsync(Guid serieId, CancellationToken ct = default)
    {
        var conexao = _db.Database.GetDbConnection();
        // A connection the caller already opened stays open. Only a connection opened here is
        // closed in finally.
        var abriuAqui = conexao.State != ConnectionState.Open;
        if (abriuAqui)
            await _db.Database.OpenConnectionAsync(ct).ConfigureAwait(false);

        try
        {
            // Timestamp de auditoria gerado em .NET (UTC): o SQL direto não passa pelo SaveChanges.
            await using var cmd = conexao.CreateCommand();
            // Raw ADO commands do not join the EF transaction on their own, and
            // Microsoft.Data.Sqlite rejects a command whose transaction differs from the
            // connection's active one. The value is null when no transaction is running.
            cmd.Transaction = _db.Database.CurrentTransaction?.GetDbTransaction();
            // Increment and read happen in one statement, so two callers never receive the same
            // number. With UltimoNumero at 41, the call returns 42.
            cmd.CommandText = "UPDATE SeriesDps SET UltimoNumero = UltimoNumero + 1, AtualizadoEmUtc = $agora WHERE Id = $id AND Ativa = 1 RETURNING UltimoNumero;";

            var idParam = cmd.CreateParameter();
            idParam.ParameterName = "$id";
            // EF Core's SQLite provider stores Guid keys as uppercase text, so a lowercase value
            // would match no row.
            idParam.Value = serieId.ToString().ToUpperInvariant();
            cmd.Parameters.Add(idParam);

            var agoraParam = cmd.CreateParameter();
            agoraParam.ParameterName = "$agora";
            agoraParam.Value = DateTime.UtcNow;
            cmd.Parameters.Add(agoraParam);

            var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // No returned row means the series does not exist or Ativa is not 1. In that case the
            // number is left unchanged.
            return r is null || r is DBNull
                ? throw new InvalidOperationException($"Série DPS {serieId} inexistente ou inativa.")
                : Convert.ToInt64(r, CultureInfo.InvariantCulture);
        }
        finally
        {
            if (abriuAqui)
                await _db.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }
}
