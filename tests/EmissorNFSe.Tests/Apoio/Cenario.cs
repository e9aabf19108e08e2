/*
 * Seeds a test company the way initial setup leaves it. CriarAsync builds the company, a DPS
 * series, a favourite service, a customer and an A1 certificate, then saves them all in one
 * database context. NovoCnpj yields random valid CNPJs, so tests sharing the one SefinNacional
 * server never repeat an issuer.
 */
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Tests.Apoio;

/// <summary>Uma empresa como a configuração inicial a deixa: série ativa, serviço favorito, cliente e A1 principal.</summary>
public sealed record Cenario(Empresa Empresa, SerieDps Serie, ServicoFavorito Servico, Tomador Tomador, CertificadoDigital Certificado)
{
    /// <summary>
    /// The default customer document is an 11-digit CPF, and a CNPJ switches TipoIdentificacao. An
    /// invalid value makes DocumentoFederal.Parse throw FormatException before anything is saved.
    /// </summary>
    public static async Task<Cenario> CriarAsync(InfraTeste infra, string cnpj, string cnpjTomador = "52998224725",
        Action<Empresa>? ajustar = null)
    {
        var empresa = new Empresa
        {
            Documento = cnpj, TipoDocumento = TipoDocumentoFederal.Cnpj, RazaoSocial = "Empresa " + cnpj,
            InscricaoMunicipal = "12345", CodigoMunicipioEmissor = "3550308", Email = "contato@empresa.test",
            Endereco = new Endereco { Logradouro = "Rua A", Numero = "10", Bairro = "Centro", Cep = "01001000", CodigoMunicipioIbge = "3550308", Uf = "SP" },
        };
        // Runs before the child entities are built, so a test can change fields such as
        // OpcaoSimplesNacional or Ativa and every child still points at empresa.Id.
        ajustar?.Invoke(empresa);
        var serie = new SerieDps { EmpresaId = empresa.Id, Serie = "900" };
        var servico = new ServicoFavorito
        {
            EmpresaId = empresa.Id, Apelido = "Consultoria", CodigoTributacaoNacional = "010101",
            DescricaoModelo = "Consultoria em sistemas - competência {COMPETENCIA}",
            RegraTributariaJson = new RegraTributaria { AliquotaIss = 2m, PercentualTotalTributosSimples = 6m }.ToJson(),
        };
        var doc = DocumentoFederal.Parse(cnpjTomador);
        var tomador = new Tomador
        {
            EmpresaId = empresa.Id, Nome = "Cliente " + cnpjTomador, Documento = doc.Valor, Email = "cliente@teste.test",
            TipoIdentificacao = doc.IsCnpj ? TipoIdentificacaoPessoa.Cnpj : TipoIdentificacaoPessoa.Cpf,
            Endereco = new Endereco { Logradouro = "Rua B", Numero = "20", Bairro = "Bela Vista", Cep = "01310100", CodigoMunicipioIbge = "3550308", Uf = "SP" },
        };
        // Imported through the real ICertificadoService from a PFX made for this company's name
        // and CNPJ. It is persisted only with the rest below.
        var certificado = infra.Get<ICertificadoService>().ImportarA1(empresa.Id,
            CertificadoTeste.Pfx(empresa.RazaoSocial, cnpj), CertificadoTeste.Senha);
        await using var db = infra.Db();
        db.AddRange(empresa, serie, servico, tomador, certificado);
        await db.SaveChangesAsync();
        return new(empresa, serie, servico, tomador, certificado);
    }

    /// <summary>Um CNPJ válido ao acaso: o substituto do SEFIN é um só para todos os testes.</summary>
    public static string NovoCnpj()
    {
        // Eleven random digits plus a trailing 1 form the twelve-digit base, and the loop appends
        // the two check digits.
        var s = Random.Shared.NextInt64(10_000_000_000, 99_999_999_999).ToString() + "1";
        for (int k = 0; k < 2; k++)
        {
            int soma = 0;
            // Weights run 2 to 9 from the rightmost digit and restart at 2. For example, base
            // 112223330001 sums to 102, 102 % 11 = 3, so the digit is 8. Then 1122233300018 sums
            // to 120, remainder 10, digit 1, giving 11222333000181.
            for (int i = s.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
                soma += (s[i] - '0') * peso;
            // Remainders 0 and 1 give digit 0. Adding an int to a string appends its decimal text.
            s += soma % 11 < 2 ? 0 : 11 - soma % 11;
        }
        return s;
    }
}
