using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EmissorDbContext))]
    [Migration("20261128141410_Inicial")]
    public partial class Inicial : Migration
    {
    }
}
