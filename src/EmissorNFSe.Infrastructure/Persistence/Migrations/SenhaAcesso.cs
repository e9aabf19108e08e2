/*
 * Adds four columns to the ConfiguracaoInstalacao table when applied and removes the same four
 * when rolled back, matching the model recorded under the SenhaAcesso migration id.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class SenhaAcesso : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table hold null here after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "EmailRecuperacaoSenha",
                table: "ConfiguracaoInstalacao",
                type: "TEXT",
                nullable: true);

            // Nullable like the salt column, so existing rows carry neither hash nor salt until
            // the application writes them.
            migrationBuilder.AddColumn<byte[]>(
                name: "SenhaAcessoHash",
                table: "ConfiguracaoInstalacao",
                type: "BLOB",
                nullable: true);

            // The column is not nullable, so a default is required; every existing row gets 0.
            migrationBuilder.AddColumn<int>(
                name: "SenhaAcessoIteracoes",
                table: "ConfiguracaoInstalacao",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<byte[]>(
                name: "SenhaAcessoSalt",
                table: "ConfiguracaoInstalacao",
                type: "BLOB",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them; running Up again brings
            // back nulls and 0, not the old data.
            migrationBuilder.DropColumn(
                name: "EmailRecuperacaoSenha",
                table: "ConfiguracaoInstalacao");

            migrationBuilder.DropColumn(
                name: "SenhaAcessoHash",
                table: "ConfiguracaoInstalacao");

            migrationBuilder.DropColumn(
                name: "SenhaAcessoIteracoes",
                table: "ConfiguracaoInstalacao");

            migrationBuilder.DropColumn(
                name: "SenhaAcessoSalt",
                table: "ConfiguracaoInstalacao");
        }
    }
}
