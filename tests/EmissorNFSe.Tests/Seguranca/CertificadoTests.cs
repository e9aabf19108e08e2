/*
 * Tests the certificate service in three ways. Importing an A1 PFX stores it protected and gives
 * back the original bytes and password. The availability check reports why a certificate cannot
 * sign. A certificate added to the current user's Windows store is listed, linked to a company and
 * used to sign an emission. Each test builds its own InfraTeste, which Dispose releases, and the
 * Sefin collection shares one fixture across the tests.
 */
using System.Security.Cryptography.X509Certificates;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Seguranca;

[Collection("Sefin")]
public class CertificadoTests(SefinFixture _) : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own infrastructure.
    /// </summary>
    private readonly InfraTeste _infra = new();
    private ICertificadoService Certificados => _infra.Get<ICertificadoService>();
    public void Dispose() => _infra.Dispose();

    [Fact]
    public void A1_importado_fica_protegido_e_volta_para_assinar()
    {
        var pfx = CertificadoTeste.Pfx("EMPRESA A1 LTDA", "11222333000181");
        var cert = Certificados.ImportarA1(Guid.NewGuid(), pfx, CertificadoTeste.Senha);

        Assert.Equal((TipoCertificado.A1Importado, "11222333000181"), (cert.Tipo, cert.DocumentoTitular));
        // The stored bytes must differ from the input, while the material read back below must
        // match it exactly.
        Assert.NotEqual(pfx, cert.PfxProtegido);
        var material = Certificados.ObterMaterialA1(cert);
        Assert.Equal(pfx, material.Pfx);
        Assert.Equal(CertificadoTeste.Senha, material.Senha);
        Assert.Equal(DisponibilidadeCertificado.Disponivel, Certificados.VerificarDisponibilidade(cert));

        // A wrong password and a PFX that expired a day ago (diasValidade -1) are both rejected at
        // import, not later.
        Assert.Throws<InvalidOperationException>(() => Certificados.ImportarA1(Guid.NewGuid(), pfx, "errada"));
        Assert.Throws<InvalidOperationException>(() => Certificados.ImportarA1(Guid.NewGuid(),
            CertificadoTeste.Pfx("VENCIDO", "11222333000181", diasValidade: -1), CertificadoTeste.Senha));
    }

    [Fact]
    public void Disponibilidade_diz_por_que_o_certificado_nao_serve()
    {
        var pfx = CertificadoTeste.Pfx("EMPRESA B LTDA", "11444777000161");
        var cert = Certificados.ImportarA1(Guid.NewGuid(), pfx, CertificadoTeste.Senha);
        var protetor = _infra.Get<ISecretProtector>();

        // Only the in-memory entity changes, so the check reads its fields directly with no
        // database involved.
        cert.ValidoAteUtc = DateTime.UtcNow.AddDays(-1);
        Assert.Equal(DisponibilidadeCertificado.Vencido, Certificados.VerificarDisponibilidade(cert));
        cert.ValidoAteUtc = DateTime.UtcNow.AddDays(30);
        // The password is re-protected under the same "cert.senha" purpose, so it decrypts cleanly
        // but does not open the PFX.
        cert.SenhaProtegida = protetor.Proteger("outra"u8, "cert.senha");
        Assert.Equal(DisponibilidadeCertificado.SenhaInvalida, Certificados.VerificarDisponibilidade(cert));

        // Reloading only RawData keeps the public certificate and drops the key. Re-exporting it
        // with the same password leaves the missing key as the only difference.
        using var semChave = X509CertificateLoader.LoadCertificate(X509CertificateLoader.LoadPkcs12(pfx, CertificadoTeste.Senha).RawData);
        var soPublico = Certificados.ImportarA1(Guid.NewGuid(), pfx, CertificadoTeste.Senha);
        soPublico.PfxProtegido = protetor.Proteger(semChave.Export(X509ContentType.Pfx, CertificadoTeste.Senha), "cert.pfx");
        Assert.Equal(DisponibilidadeCertificado.SemChavePrivada, Certificados.VerificarDisponibilidade(soPublico));

        // Forty hex characters is the length of a SHA-1 thumbprint, but no stored certificate has
        // this one.
        var doRepositorio = new CertificadoDigital { Tipo = TipoCertificado.A1RepositorioWindows, Thumbprint = new string('A', 40), ValidoAteUtc = DateTime.UtcNow.AddDays(30) };
        Assert.Equal(DisponibilidadeCertificado.NaoEncontrado, Certificados.VerificarDisponibilidade(doRepositorio));
    }

    [Fact]
    public async Task Certificado_do_repositorio_e_listado_vinculado_e_assina_a_emissao()
    {
        var cnpj = Cenario.NovoCnpj();
        // PersistKeySet keeps the private key in the store after this object is disposed.
        using var doUsuario = X509CertificateLoader.LoadPkcs12(CertificadoTeste.Pfx("EMPRESA REPOSITORIO LTDA", cnpj),
            CertificadoTeste.Senha, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(doUsuario);
        }
        try
        {
            var listado = Assert.Single(Certificados.ListarRepositorioWindows(), c => c.Thumbprint == doUsuario.Thumbprint);
            Assert.Equal(cnpj, listado.DocumentoTitular);

            var c = await Cenario.CriarAsync(_infra, cnpj);
            var vinculado = Certificados.VincularRepositorio(c.Empresa.Id, doUsuario.Thumbprint);
            Assert.Equal(DisponibilidadeCertificado.Disponivel, Certificados.VerificarDisponibilidade(vinculado));
            await using (var db = _infra.Db())
            {
                // Clears Principal on every stored certificate before the linked one is added.
                await db.Certificados.ExecuteUpdateAsync(s => s.SetProperty(x => x.Principal, false));
                db.Certificados.Add(vinculado);
                await db.SaveChangesAsync();
            }

            var r = await _infra.Get<EmissaoService>().EmitirAsync(new PedidoEmissao
                { EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 99m, Discriminacao = "", InformacoesComplementares = "" });
            // The technical detail becomes the assertion message when the emission fails.
            Assert.True(r.Sucesso, r.Mensagem?.DetalheTecnico);
        }
        finally
        {
            // This runs even when an assertion fails, so the test certificate never stays in the
            // user's store.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(doUsuario);
        }
    }
}
