/*
 * Builds a company's monthly summary of service invoices and packs that month's stored documents
 * for the malote. GerarAsync loads the month's issued invoices that have an access key and all
 * received ones, orders them into Linha records, and saves an xlsx and a CSV through
 * ArmazenamentoDocumentos. Both formats take their columns from Valores, which must stay aligned
 * with Cabecalho. GerarZips is independent: it walks the month's folder and splits the files into
 * ZIP parts under a byte limit.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>Gera o resumo da competência (.xlsx/.csv) e empacota os documentos em ZIPs para o malote.</summary>
public sealed class ResumoCompetenciaService
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Has 24 columns, and Valores returns values in the same order. One-based columns 12 to 23 are
    /// the monetary ones, which is the range GerarXlsx formats as currency.
    /// </summary>
    internal static readonly string[] Cabecalho =
    [
        "Tipo", "Chave de Acesso", "Número", "Data Emissão", "Competência", "CNPJ/CPF Prestador", "Prestador",
        "CNPJ/CPF Tomador", "Tomador", "Cód. Serviço", "Descrição", "Valor Serviço", "ISS", "ISS Retido", "IRRF",
        "PIS", "COFINS", "CSLL", "INSS", "Total Retido", "Valor Líquido", "IBS", "CBS", "Situação"
    ];

    /// <summary>
    /// Tipo is "Emitida", "Tomada" or "Intermediada", and the filters only test for "Emitida", so
    /// anything else counts as received.
    /// </summary>
    internal sealed record Linha(string Tipo, NotaFiscalBase Nota);

    private readonly ArmazenamentoDocumentos armazenamento;

    public ResumoCompetenciaService(ArmazenamentoDocumentos armazenamento) => this.armazenamento = armazenamento;

    /// <summary>Grava o resumo da competência na pasta de resumos da empresa. Retorna os caminhos do xlsx e do csv.</summary>
    public async Task<(string CaminhoXlsx, string CaminhoCsv)> GerarAsync(
        EmissorDbContext db, Empresa empresa, DateOnly competencia, CancellationToken ct = default)
    {
        // The month is a half-open range: any day in March gives the first of March as the start
        // and the first of April as the exclusive end.
        var inicio = new DateOnly(competencia.Year, competencia.Month, 1);
        var fim = inicio.AddMonths(1);

        // Issued invoices without an access key are left out, but received ones are not filtered
        // that way.
        var emitidas = await db.NotasEmitidas.AsNoTracking()
            .Where(n => n.EmpresaId == empresa.Id && n.Competencia >= inicio && n.Competencia < fim && n.ChaveAcesso != null)
            .ToListAsync(ct).ConfigureAwait(false);
        var tomadas = await db.NotasTomadas.AsNoTracking()
            .Where(n => n.EmpresaId == empresa.Id && n.Competencia >= inicio && n.Competencia < fim)
            .ToListAsync(ct).ConfigureAwait(false);

        // Issued invoices come first, then received ones, each group by emission date; every sheet
        // and the CSV keep this order.
        var linhas = emitidas
            .OrderBy(n => n.DataEmissaoUtc).Select(n => new Linha("Emitida", n))
            .Concat(tomadas.OrderBy(n => n.DataEmissaoUtc).Select(n =>
                new Linha(n.Papel == PapelRecebimento.Intermediario ? "Intermediada" : "Tomada", n)))
            .ToList();

        var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, inicio, CategoriaDocumento.Resumos);
        var nomeBase = $"Resumo_{inicio:yyyy-MM}";
        // Both files share the name Resumo_yyyy-MM in the Resumos category, so a rerun for the
        // same month writes under the same names.
        var xlsx = await armazenamento.SalvarBytesAsync(pasta, nomeBase + ".xlsx", GerarXlsx(empresa, inicio, linhas), ct).ConfigureAwait(false);
        var csv = await armazenamento.SalvarBytesAsync(pasta, nomeBase + ".csv", GerarCsv(linhas), ct).ConfigureAwait(false);
        return (xlsx, csv);
    }

    internal static byte[] GerarXlsx(Empresa empresa, DateOnly competencia, IReadOnlyList<Linha> linhas)
    {
        using var wb = new XLWorkbook();

        // Aba 1 — Resumo por grupo.
        var resumo = wb.Worksheets.Add("Resumo");
        resumo.Cell(1, 1).Value = $"{empresa.RazaoSocial} — {empresa.Documento}";
        resumo.Cell(2, 1).Value = $"Competência {competencia:MM/yyyy}";
        resumo.Cell(1, 1).Style.Font.Bold = true;

        // Data rows start at 4 because row 3 holds the headers, which are written after the loop.
        int linhaDados = 4;
        // The three filters partition the lines: an invoice is either escriturável issued,
        // escriturável received, or not escriturável, so the counts add up to the total.
        foreach (var (grupo, filtro) in new (string Nome, Func<Linha, bool> Filtro)[]
        {
            ("Emitidas (válidas)", l => l.Tipo == "Emitida" && l.Nota.Escrituravel),
            ("Tomadas/Intermediadas (válidas)", l => l.Tipo != "Emitida" && l.Nota.Escrituravel),
            ("Canceladas/Substituídas", l => !l.Nota.Escrituravel)
        })
        {
            var grupoNotas = linhas.Where(filtro).ToList();
            resumo.Cell(linhaDados, 1).Value = grupo;
            resumo.Cell(linhaDados, 2).Value = grupoNotas.Count;
            resumo.Cell(linhaDados, 3).Value = grupoNotas.Sum(l => l.Nota.ValorServico);
            resumo.Cell(linhaDados, 4).Value = grupoNotas.Sum(l => l.Nota.TotalRetido);
            linhaDados++;
        }
        resumo.Cell(3, 1).Value = "Grupo";
        resumo.Cell(3, 2).Value = "Qtde";
        resumo.Cell(3, 3).Value = "Valor Serviços";
        resumo.Cell(3, 4).Value = "Retenções";
        resumo.Range(3, 1, 3, 4).Style.Font.Bold = true;
        // The range runs to linhaDados, one row past the last group, which only formats an empty
        // row.
        resumo.Range(4, 3, linhaDados, 4).Style.NumberFormat.Format = "#,##0.00";
        resumo.Columns().AdjustToContents();

        // Abas 2 e 3 — Emitidas e Tomadas (inclui canceladas, destacadas).
        foreach (var (aba, filtro) in new (string Nome, Func<Linha, bool> Filtro)[]
        {
            ("Emitidas", l => l.Tipo == "Emitida"),
            ("Tomadas", l => l.Tipo != "Emitida")
        })
        {
            var ws = wb.Worksheets.Add(aba);
            for (var i = 0; i < Cabecalho.Length; i++)
                ws.Cell(1, i + 1).Value = Cabecalho[i];
            ws.Row(1).Style.Font.Bold = true;

            // Row 1 holds the headers, so data starts at row 2.
            var linha = 2;
            foreach (var l in linhas.Where(filtro))
            {
                var v = Valores(l);
                for (var i = 0; i < v.Length; i++)
                    ws.Cell(linha, i + 1).Value = XLCellValue.FromObject(v[i]);

                // Rows with any retention get a yellow fill, and non-escriturável rows are struck
                // through; a row can have both.
                if (l.Nota.PossuiRetencao)
                    ws.Range(linha, 1, linha, Cabecalho.Length).Style.Fill.BackgroundColor = XLColor.LightYellow;
                if (!l.Nota.Escrituravel)
                    ws.Range(linha, 1, linha, Cabecalho.Length).Style.Font.Strikethrough = true;
                linha++;
            }
            // Math.Max keeps the range valid when a sheet has no data rows.
            ws.Range(2, 12, Math.Max(2, linha), 23).Style.NumberFormat.Format = "#,##0.00";
            ws.Column(4).Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
            // The access key column uses the text format.
            ws.Column(2).Style.NumberFormat.Format = "@";
            ws.SheetView.FreezeRows(1);
            // The autofilter is only set when there is at least one data row.
            if (linha > 2) ws.Range(1, 1, linha - 1, Cabecalho.Length).SetAutoFilter();
            // Column widths are measured only up to row 200, which bounds the cost on long sheets.
            ws.Columns().AdjustToContents(1, Math.Min(linha, 200));
        }

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    internal static byte[] GerarCsv(IReadOnlyList<Linha> linhas)
    {
        var sb = new StringBuilder();
        // Header names are joined without escaping.
        sb.AppendLine(string.Join(';', Cabecalho));
        foreach (var l in linhas)
            sb.AppendLine(string.Join(';', Valores(l).Select(v => v switch
            {
                decimal d => d.ToString("0.00", PtBr),
                DateTime dt => dt.ToString("dd/MM/yyyy HH:mm", PtBr),
                _ => Escapar(Convert.ToString(v, PtBr) ?? string.Empty)
            })));

        // Prefixo BOM: o Excel brasileiro reconhece o CSV como UTF-8 e não como ANSI.
        var preambulo = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetPreamble();
        // The bytes are the BOM followed by the UTF-8 body.
        var corpo = Encoding.UTF8.GetBytes(sb.ToString());
        var resultado = new byte[preambulo.Length + corpo.Length];
        preambulo.CopyTo(resultado, 0);
        corpo.CopyTo(resultado, preambulo.Length);
        return resultado;
    }

    /// <summary>
    /// Returns boxed values whose types drive formatting: decimal and DateTime are handled
    /// separately in the CSV. The emission time is converted to local time, and Competencia is
    /// already text.
    /// </summary>
    internal static object[] Valores(Linha l)
    {
        var n = l.Nota;
        return
        [
            l.Tipo, n.ChaveAcesso, n.NumeroNFSe,
            n.DataEmissaoUtc?.ToLocalTime(), n.Competencia.ToString("MM/yyyy", PtBr),
            n.PrestadorDocumento, n.PrestadorNome, n.TomadorDocumento, n.TomadorNome,
            n.CodigoTributacaoNacional, n.DescricaoServico,
            n.ValorServico, n.ValorIss, n.ValorIssRetido, n.ValorIrrfRetido, n.ValorPisRetido, n.ValorCofinsRetido,
            n.ValorCsllRetido, n.ValorInssRetido, n.TotalRetido, n.ValorLiquido, n.ValorIbs, n.ValorCbs,
            Situacao(n.Situacao)
        ];
    }

    /// <summary>
    /// Empacota todos os documentos da competência em ZIPs com, no máximo, <paramref name="limiteBytes"/> cada.
    /// Os ZIPs são gravados na pasta temporária informada; o chamador decide o que fazer com eles.
    /// </summary>
    public IReadOnlyList<string> GerarZips(Empresa empresa, DateOnly competencia, string pastaTemporaria, long limiteBytes)
    {
        // Normalizes any day of the month to its first day, matching how PastaRelativa is called
        // elsewhere.
        var inicio = new DateOnly(competencia.Year, competencia.Month, 1);
        // A pasta acima da categoria reúne os documentos de todas as categorias da competência.
        var pastaCompetencia = Path.GetDirectoryName(ArmazenamentoDocumentos.PastaRelativa(empresa, inicio, CategoriaDocumento.Emitidas));
        // raiz is the company's malote root, and entry names inside the ZIP are computed relative
        // to it.
        var diretorio = armazenamento.Absoluto(pastaCompetencia);
        var raiz = armazenamento.Absoluto(empresa.NomePastaMalote());

        // A missing folder yields no files, so no ZIP is created and an empty list is returned.
        // Files ending in .tmp are skipped, and ordinal sorting makes the split between parts
        // repeatable.
        var arquivos = Directory.Exists(diretorio)
            ? Directory.EnumerateFiles(diretorio, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
                .ToList()
            : [];

        // The temporary folder is created even when there are no files.
        Directory.CreateDirectory(pastaTemporaria);
        var saida = new List<string>();
        ZipArchive? zip = null;
        FileStream? fs = null;
        long acumulado = 0;

        try
        {
            foreach (var arquivo in arquivos)
            {
                var tamanho = new FileInfo(arquivo).Length;
                // A new part is opened for the first file, or when the next file would exceed the
                // limit and the current part already holds something. With a 10 MB limit and files
                // of 6, 6 and 12 MB, this gives three parts, and the 12 MB file sits alone despite
                // exceeding the limit. The sizes are uncompressed source sizes.
                if (zip is null || (acumulado > 0 && acumulado + tamanho > limiteBytes))
                {
                    // Closing the archive before its stream lets it write its central directory.
                    zip?.Dispose();
                    fs?.Dispose();
                    // The part number orders the files, and the GUID keeps names from colliding
                    // with earlier runs in the same folder.
                    var caminho = Path.Combine(pastaTemporaria, $"Malote_{empresa.Documento}_{inicio:yyyy-MM}_parte{saida.Count + 1}_{Guid.NewGuid():N}.zip");
                    fs = File.Create(caminho);
                    zip = new ZipArchive(fs, ZipArchiveMode.Create);
                    saida.Add(caminho);
                    acumulado = 0;
                }
                // Caminho relativo POSIX dentro do ZIP: a pasta da empresa + o caminho relativo a ela.
                var entrada = Path.Combine(empresa.NomePastaMalote(), Path.GetRelativePath(raiz, arquivo)).Replace('\\', '/');
                zip.CreateEntryFromFile(arquivo, entrada, CompressionLevel.Optimal);
                acumulado += tamanho;
            }
        }
        finally
        {
            // Closes the last open part, including when an exception leaves the loop.
            zip?.Dispose();
            fs?.Dispose();
        }
        return saida;
    }

    /// <summary>
    /// Unlisted values fall back to the enum member's name.
    /// </summary>
    private static string Situacao(SituacaoNFSe s) => s switch
    {
        SituacaoNFSe.Autorizada => "Autorizada",
        SituacaoNFSe.Cancelada => "Cancelada",
        SituacaoNFSe.Substituida => "Substituída",
        SituacaoNFSe.Bloqueada => "Bloqueada",
        SituacaoNFSe.CancelamentoEmAnalise => "Cancelamento em análise",
        _ => s.ToString()
    };

    /// <summary>
    /// Quotes any field containing a semicolon, quote or line break, doubling inner quotes. It also
    /// quotes all-digit values longer than 11 characters: an 11-digit value stays bare, while a
    /// 14-digit one is quoted.
    /// </summary>
    private static string Escapar(string s) =>
        s.IndexOfAny([';', '"', '\n', '\r']) >= 0 || (s.Length > 11 && s.All(char.IsAsciiDigit))
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}
