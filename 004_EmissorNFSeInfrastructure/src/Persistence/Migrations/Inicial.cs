using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops every table the initial setup created, so all stored data is
            // lost.
            migrationBuilder.DropTable(
                name: "AccountingSyncQueue");

            migrationBuilder.DropTable(
                name: "Auditoria");

            migrationBuilder.DropTable(
                name: "CanaisEntrega");

            migrationBuilder.DropTable(
                name: "Certificados");

            migrationBuilder.DropTable(
                name: "ConfiguracaoInstalacao");

            migrationBuilder.DropTable(
                name: "ControleNsu");

            migrationBuilder.DropTable(
                name: "EventosFiscais");

            migrationBuilder.DropTable(
                name: "NotasEmitidas");

            migrationBuilder.DropTable(
                name: "NotasTomadas");

            migrationBuilder.DropTable(
                name: "SeriesDps");

            migrationBuilder.DropTable(
                name: "ServicosFavoritos");

            migrationBuilder.DropTable(
                name: "Tomadores");

            // Empresas stays last. Any table that refers to it must be dropped above this line,
            // because SQLite with foreign keys on checks child rows when a parent table is
            // dropped.
            migrationBuilder.DropTable(
                name: "Empresas");
        }
    }
}
