/*
 * Checks what a freshly prepared installation provides. InfraTeste builds a new folder with the
 * SQLite database and document store, and each test reads that state back through
 * EmissorDbContext, the service container or the static helpers. The tests cover migrations and
 * the single configuration row surviving a second initialisation, resolving every registered
 * service, and persisted DPS number reservation. They also cover purpose-bound secret protection,
 * the access and accountant password rules, and municipality lookups by code and by name.
 */
using System.Security.Cryptography;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EmissorNFSe.Tests.Infraestrutura;

public class InfraestruturaTests
{
    [Fact]
    public async Task Pasta_nova_ganha_banco_com_todas_as_tabelas_e_a_linha_de_configuracao()
    {
        using var infra = new InfraTeste();
        // The database file and the documents folder already exist once InfraTeste is constructed,
        // so creating them is part of its setup rather than something done on first use.
        Assert.True(File.Exists(Path.Combine(infra.Pasta, "dados", "emissor.db")));
        Assert.True(Directory.Exists(Path.Combine(infra.Pasta, "documentos")));
        await using var db = infra.Db();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Exactly four migrations are applied, so adding a migration means changing this count.
        // HasPendingModelChanges returning false means the entity model still matches the last
        // migration, so a model edit without a new migration fails here.
        Assert.Equal(4, (await db.Database.GetAppliedMigrationsAsync()).Count());
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Equal(ConfiguracaoInstalacao.IdUnico, (await db.ConfiguracaoInstalacao.SingleAsync()).Id);
        // Rodar de novo (cada início do programa) não duplica a configuração.
        await BancoDeDadosInicializador.InicializarAsync(infra.Get<IDbContextFactory<EmissorDbContext>>());
        // Initialising again keeps the count at 1, so the initializer must look for the row before
        // inserting it.
        Assert.Equal(1, await db.ConfiguracaoInstalacao.CountAsync());
        // SqlQueryRaw<string> maps a single column named Value, hence the alias on
        // sqlite_master.name.
        var tabelas = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        // A subset check: every table the model expects must exist, while extra tables such as the
        // migrations history are allowed.
        Assert.Subset(tabelas.ToHashSet(), db.Model.GetEntityTypes().Select(t => t.GetTableName()!).ToHashSet());
    }

    [Fact]
    public void Cada_servico_registrado_e_resolvido()
    {
        using var infra = new InfraTeste();
        using var escopo = infra.Servicos.CreateScope();
        // Open generic registrations are skipped because a generic type definition cannot be
        // resolved directly. Resolving from a scope lets scoped services such as the DbContext
        // succeed.
        foreach (var tipo in infra.Colecao.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.NotEmpty(escopo.ServiceProvider.GetServices(tipo));
        // Two background services are registered, so adding or removing a hosted worker changes
        // this number.
        Assert.Equal(2, infra.Servicos.GetServices<IHostedService>().Count());
    }

    [Fact]
    public async Task Numeracao_reserva_numeros_crescentes()
    {
        using var infra = new InfraTeste();
        await using var db = infra.Db();
        var empresa = new Empresa { Documento = "11222333000181", RazaoSocial = "Teste", CodigoMunicipioEmissor = "3550308" };
        var serie = new SerieDps { EmpresaId = empresa.Id, Serie = "900", UltimoNumero = 41 };
        db.AddRange(empresa, serie);
        await db.SaveChangesAsync();
        var repo = new NumeracaoDpsRepository(db);
        // UltimoNumero holds the last number handed out, so starting from 41 the reservations
        // return 42 and then 43.
        Assert.Equal(42, await repo.ReservarProximoNumeroAsync(serie.Id));
        Assert.Equal(43, await repo.ReservarProximoNumeroAsync(serie.Id));
        await using var outro = infra.Db();
        // A separate context reads 43, which shows that each reservation is saved immediately
        // rather than only tracked in the first context.
        Assert.Equal(43, (await outro.SeriesDps.SingleAsync()).UltimoNumero);
    }

    [Fact]
    public void Segredo_protegido_volta_so_com_a_mesma_finalidade()
    {
        ISecretProtector protetor = new DpapiSecretProtector();
        var blob = protetor.Proteger("segredo"u8, "cert.pfx");
        Assert.Equal("segredo"u8.ToArray(), protetor.Desproteger(blob, "cert.pfx"));
        // The purpose given to Proteger must match the one given to Desproteger. A different
        // purpose fails with a CryptographicException, and ThrowsAny also accepts subclasses.
        Assert.ThrowsAny<CryptographicException>(() => protetor.Desproteger(blob, "cert.senha"));
    }

    [Fact]
    public void Senhas_de_acesso_e_do_contador()
    {
        // ValidarForca returns a message when it rejects a password and null when it accepts one.
        // Five characters and seven letters without digits are both rejected, while six characters
        // mixing letters and digits pass.
        Assert.NotNull(SenhaAcesso.ValidarForca("abc12"));
        Assert.NotNull(SenhaAcesso.ValidarForca("abcdefg"));
        Assert.Null(SenhaAcesso.ValidarForca("abc123"));
        var config = new ConfiguracaoInstalacao();
        // Definir throws on a weak password instead of returning the message, so callers must
        // validate first.
        Assert.Throws<ArgumentException>(() => SenhaAcesso.Definir(config, "123456", "a@b.c"));
        SenhaAcesso.Definir(config, "abc123", " dono@empresa.com.br ");
        Assert.True(SenhaAcesso.Verificar(config, "abc123"));
        Assert.False(SenhaAcesso.Verificar(config, "abc124"));
        // The recovery e-mail is stored trimmed.
        Assert.Equal("dono@empresa.com.br", config.EmailRecuperacaoSenha);

        // Before any accountant password has been set, Verificar returns false for every input.
        Assert.False(SenhaContadorHasher.Verificar(config, "qualquer"));
        SenhaContadorHasher.Definir(config, "123456");
        // Setting the accountant password also switches TravaFiscalAtiva on.
        Assert.True(config.TravaFiscalAtiva);
        Assert.True(SenhaContadorHasher.Verificar(config, "123456"));
        // A null attempt returns false instead of throwing.
        Assert.False(SenhaContadorHasher.Verificar(config, null));
        // The accountant password has a length floor that six digits meet and five do not.
        Assert.Throws<ArgumentException>(() => SenhaContadorHasher.Definir(config, "12345"));
    }

    [Fact]
    public void Municipios_por_codigo_e_por_nome()
    {
        // PorCodigo returns a (name, state) pair, or null for an unknown code. Codigo matches the
        // name and state given in lower case.
        Assert.Equal(("São Paulo", "SP"), MunicipiosIbge.PorCodigo("3550308"));
        Assert.Equal("3304557", MunicipiosIbge.Codigo("rio de janeiro", "rj"));
        Assert.Null(MunicipiosIbge.PorCodigo("9999999"));
    }
}
