// Substitui a validação por XSD da biblioteca OpenAC.Net.NFSe.Nacional.
using System.Xml;
using System.Xml.Schema;

namespace OpenAC.Net.NFSe.Nacional.Servicos;

/// <summary>
/// Compiles the one XSD from the folder with DTDs and external resolution off. It then reads the
/// whole XML through a validating reader, collects every error-severity event (warnings are
/// dropped) and throws once with all of them joined.
/// </summary>
internal static class ValidadorSchema
{
    /// <summary>
    /// Valida o XML contra o XSD <paramref name="arquivo"/> da pasta. Arquivo ausente, XSD inválido ou XML
    /// fora do schema lançam exceção com "schema" na mensagem.
    /// </summary>
    public static void Validar(string xml, string pasta, string arquivo)
    {
        var caminho = Path.Combine(pasta, arquivo);
        if (!File.Exists(caminho))
            throw new FileNotFoundException($"Arquivo de schema não encontrado: {caminho}", caminho);

        var schemas = new XmlSchemaSet { XmlResolver = null };
        try
        {
            using var arquivoXsd = File.OpenRead(caminho);
            using var xsd = XmlReader.Create(arquivoXsd,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            schemas.Add(null, xsd);
            schemas.Compile();
        }
        catch (Exception ex) when (ex is XmlException or XmlSchemaException)
        {
            throw new XmlSchemaException($"O schema {caminho} é inválido: {ex.Message}", ex);
        }

        var erros = new List<string>();
        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = schemas,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        settings.ValidationEventHandler += (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
                erros.Add($"linha {e.Exception?.LineNumber}, coluna {e.Exception?.LinePosition}: {e.Message}");
        };

        using (var reader = XmlReader.Create(new StringReader(xml), settings))
        {
            while (reader.Read())
            {
            }
        }

        if (erros.Count > 0)
            throw new XmlSchemaValidationException($"O XML não confere com o schema {arquivo}: {string.Join(" | ", erros)}");
    }
}
