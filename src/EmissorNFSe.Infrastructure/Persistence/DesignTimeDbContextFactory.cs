/*
 * Builds an EmissorDbContext on a fixed SQLite file for EF Core tooling, instead of using the
 * application's configured connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace EmissorNFSe.Infrastructure.Persistence;

/// <summary>Permite `dotnet ef migrations add` sem subir o aplicativo.</summary>
internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<EmissorDbContext>
{
    public EmissorDbContext CreateDbContext(string[] args)
    {
        // The relative file path resolves against the command's working directory, and the tool
        // arguments are ignored.
        var options = new DbContextOptionsBuilder<EmissorDbContext>()
            .UseSqlite("Data Source=design-time.db")
            .Options;
        return new EmissorDbContext(options);
    }
}
