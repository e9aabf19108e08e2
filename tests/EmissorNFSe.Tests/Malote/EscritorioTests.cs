/*
 * Exercises the features that talk to the office server: sharing one note as a download link or as
 * an e-mail request, exporting selected notes as a spreadsheet or a ZIP, and a license activation
 * the server refuses. ServidorLocal runs EscritorioServidor with its data under _destino. Notes
 * come from NotaAsync, so their XML and PDF files really exist in the document store. Each test
 * reads the outcome back from the server's endpoints, the generated workbook or archive, or the
 * local database and data folder.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Seguranca;
using EmissorNFSe.Tests.Apoio;

namespace EmissorNFSe.Tests.Malote;

/// <summary>Compartilhar uma nota, exportar as selecionadas e a licença, contra o servidor do escritório substituto.</summary>
public partial class MaloteTests
{
    [Fact]
    public async Task Compartilhar_devolve_o_link_da_nota_e_registra_o_pedido_de_email()
    {
        // Each test starts its own server, and its storage is deleted with _destino when the test
        // class is disposed.
        using var escritorio = new ServidorLocal("EscritorioServidor", "--pasta", Path.Combine(_destino, "escritorio"));
        var c = await EmpresaAsync("71000008000104");
        // The webhook channel is saved with habilitado false, yet sharing still reaches the
        // server. Sharing therefore takes its URL and token from this channel's configuration even
        // though the channel is disabled.
        await CanalAsync(null, CanalEntrega.Webhook, new ConfigWebhook { Url = escritorio.Url + "/malote/receber.php" },
            new SegredosWebhook { Token = "token-do-escritorio" }, habilitado: false);
        var nota = await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 1234.5m, "21");
        var armazenamento = _infra.Get<ArmazenamentoDocumentos>();
        var (pdf, xml) = (armazenamento.Absoluto(nota.CaminhoPdf!), armazenamento.Absoluto(nota.CaminhoXml!));
        var servico = _infra.Get<CompartilhamentoNotaService>();

        // Without a recipient the call only uploads and returns a link to the PDF.
        var link = await servico.CompartilharAsync(nota, pdf, xml);
        // With a recipient and a message, the PDF argument is null and the link returned serves
        // the XML, as checked at the end of the test.
        var email = await servico.CompartilharAsync(nota, null!, xml, "cliente@teste.test", "Segue a nota");

        Assert.True(link.Sucesso, link.Erro);
        using var http = new HttpClient();
        // The link downloads exactly the bytes of the local PDF, so the upload reached the server
        // unchanged.
        Assert.Equal(await File.ReadAllBytesAsync(pdf), await http.GetByteArrayAsync(link.Link));
        Assert.True(email.Sucesso, email.Erro);
        // The server's /emails endpoint lists the registered e-mail requests. Single shows that
        // only the second call created one.
        var pedido = (await http.GetFromJsonAsync<JsonArray>(escritorio.Url + "/emails"))!.Single()!;
        Assert.Equal(("cliente@teste.test", "Segue a nota", nota.ChaveAcesso, email.Link),
            ((string?)pedido["para"], (string?)pedido["mensagem"], (string?)pedido["chave"], (string?)pedido["link"]));
        Assert.Equal(await File.ReadAllBytesAsync(xml), await http.GetByteArrayAsync(email.Link));
    }

    [Fact]
    public async Task Planilha_das_notas_selecionadas_destaca_e_soma_so_as_validas()
    {
        var c = await EmpresaAsync("71000009000140");
        var validas = new NotaFiscalBase[]
        {
            await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 500m, "1"), await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 200m, "2"),
        };
        var cancelada = await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 700m, "3");
        cancelada.Situacao = SituacaoNFSe.Cancelada;
        // The IRRF value is changed only in memory. GerarPlanilha works on the objects it is
        // given, so this unsaved value still counts.
        validas[1].ValorIrrfRetido = 3m;

        // The cancelled note goes last, so it ends up on the third data row.
        using var xlsx = new XLWorkbook(new MemoryStream(ExportacaoNotas.GerarPlanilha("Notas de teste", [.. validas, cancelada])));

        var ws = xlsx.Worksheet("Notas");
        // Data rows start at row 5 in input order, and column 1 holds the kind of note.
        Assert.Equal(["Emitida", "Tomada", "Emitida"], Enumerable.Range(5, 3).Select(l => ws.Cell(l, 1).GetString()));
        // The second row, the received note, gets a light yellow fill.
        Assert.Equal(XLColor.LightYellow, ws.Cell(6, 1).Style.Fill.BackgroundColor);
        // The cancelled note stays in the sheet but is struck through.
        Assert.True(ws.Cell(7, 1).Style.Font.Strikethrough);
        // The total row comes right after the data and only counts valid notes. It shows 2 notes,
        // 500 + 200 = 700 in column 12 and the 3 of IRRF in column 20, while the cancelled 700 is
        // left out.
        Assert.Equal(("TOTAL (válidas)", 2, 700m, 3m), (ws.Cell(8, 1).GetString(), ws.Cell(8, 3).GetValue<int>(),
            ws.Cell(8, 12).GetValue<decimal>(), ws.Cell(8, 20).GetValue<decimal>()));
    }

    [Fact]
    public async Task Zip_das_notas_selecionadas_leva_xml_pdf_e_planilha()
    {
        var c = await EmpresaAsync("71000010000175");
        var notas = new[] { await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 100m, "8"), await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 100m, "9") };
        var armazenamento = _infra.Get<ArmazenamentoDocumentos>();
        // Note "9" gets no PDF path, to show that the archive simply leaves out a missing PDF.
        var itens = notas.Select(n => new ExportacaoNotas.ItemZip(n, armazenamento.Absoluto(n.CaminhoXml!), n.NumeroNFSe == "9" ? null : armazenamento.Absoluto(n.CaminhoPdf!))).ToList();
        var destino = Path.Combine(_destino, "notas.zip");

        // The return value counts the note files written: 2 XML files plus 1 PDF gives 3, and the
        // spreadsheet is not counted.
        Assert.Equal(3, ExportacaoNotas.GerarZip(destino, itens, ExportacaoNotas.GerarPlanilha("Notas", notas), "Dezembro.xlsx"));

        using var zip = ZipFile.OpenRead(destino);
        // Each note contributes its XML and then its PDF, under XML/ and PDF/, named
        // NFSe_{number}_{key}. The spreadsheet goes last, at the root, under the name passed in.
        Assert.Equal([$"XML/NFSe_8_{notas[0].ChaveAcesso}.xml", $"PDF/NFSe_8_{notas[0].ChaveAcesso}.pdf", $"XML/NFSe_9_{notas[1].ChaveAcesso}.xml", "Dezembro.xlsx"],
            zip.Entries.Select(e => e.FullName));
        using var leitor = new StreamReader(zip.GetEntry($"XML/NFSe_9_{notas[1].ChaveAcesso}.xml")!.Open());
        // The XML inside the archive is a byte-for-byte copy of the stored file.
        Assert.Equal(await File.ReadAllTextAsync(itens[1].CaminhoXml!), await leitor.ReadToEndAsync());
    }

    [Fact]
    public async Task Licenca_recusada_pelo_escritorio_nao_ativa_nada()
    {
        using var escritorio = new ServidorLocal("EscritorioServidor", "--pasta", Path.Combine(_destino, "escritorio"));
        var licenca = _infra.Get<LicencaService>();

        // The refusal text comes back as the message of the (false, message) result.
        Assert.Equal((false, "Licença não reconhecida por este servidor."), await licenca.AtivarAsync(escritorio.Url + "/app/ativar.php", "ABC-123", "1.0"));
        // After the refusal, validation still reports NaoAtivada with no detail.
        Assert.Equal(new ResultadoLicenca(StatusLicenca.NaoAtivada, null), await licenca.ValidarAsync("1.0"));
        // Features that depend on the license refuse until the program is activated.
        Assert.Equal((false, "Programa não ativado."), await licenca.EnviarCodigoSenhaAsync("dono@empresa.test", "123456"));
        // A refused activation leaves no licenca* file in the data folder and creates no delivery
        // channel.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_infra.Pasta, "dados"), "licenca*"));
        await using var db = _infra.Db();
        Assert.Empty(db.CanaisEntrega);
    }
}
