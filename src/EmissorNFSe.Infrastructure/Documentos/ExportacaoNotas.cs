using System.IO.Compression;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Malote;

namespace EmissorNFSe.Infrastructure.Documentos;

/// <summary>Exportação das notas listadas na tela de emissão/consulta. Planilha (.xlsx) pelas mesmas colunas da importação, e pacote (.zip) com XMLs e PDFs organizados em pastas. Notas não escrituráveis vão riscadas, canceladas em vermelho, e as com retenção em amarelo.</summary>
public static class ExportacaoNotas
{
    /// <summary>Monta uma linha pelo mesmo critério do malote/resumo: a tomada em que a empresa é intermediária vai como "Intermediada".</summary>
    private static ResumoCompetenciaService.Linha Linha(NotaFiscalBase n)
        => new((n is NotaEmitida ? "Emitida" : n is NotaTomada { Papel: PapelRecebimento.Intermediario } ? "Intermediada" : "Tomada"), n);

    /// <summary>Planilha (.xlsx) com as notas dadas, nas mesmas colunas da importação. Com retenção: fundo amarelo; não escriturável: riscada; cancelada: fonte vermelha. No fim, a linha de totais das válidas.</summary>
    public static byte[] GerarPlanilha(string titulo, IReadOnlyList<NotaFiscalBase> notas)
    {
        // The totals row further down writes to the fixed columns 3 and 12 to 23. These assume the
        // column order of ResumoCompetenciaService.Cabecalho, so if that header changes, those
        // indexes and the number formats must move with it.
        ArgumentNullException.ThrowIfNull(notas);
        var cab = ResumoCompetenciaService.Cabecalho;

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Notas");

        ws.Cell(1, 1).Value = titulo;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 13;
        ws.Cell(2, 1).Value = $"{notas.Count} nota(s) · gerado em {DateTime.Now:dd/MM/yyyy HH:mm}";

        const int PrimeiraColuna = 1;
        for (var c = 0; c < cab.Length; c++)
            ws.Cell(4, PrimeiraColuna + c).Value = cab[c];
        ws.Row(4).Style.Font.Bold = true;
        ws.Range(4, 1, 4, cab.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F5");

        var linha = 5;
        // Sorting happens here, so the caller's list keeps its own order.
        foreach (var n in notas.OrderBy(n => n.DataEmissaoUtc))
        {
            var valores = ResumoCompetenciaService.Valores(Linha(n));
            for (var c = 0; c < valores.Length; c++)
                ws.Cell(linha, PrimeiraColuna + c).Value = XLCellValue.FromObject(valores[c]);

            // The three styles stack, so one row can be yellow, struck through and red at the same
            // time.
            if (n.PossuiRetencao)
                ws.Range(linha, 1, linha, cab.Length).Style.Fill.BackgroundColor = XLColor.LightYellow;
            if (!n.Escrituravel || n.ChaveAcesso == null)
                ws.Range(linha, 1, linha, cab.Length).Style.Font.Strikethrough = true;
            if (n.Situacao is SituacaoNFSe.Cancelada)
                ws.Range(linha, 1, linha, cab.Length).Style.Font.FontColor = XLColor.FromHtml("#C00000");
            linha++;
        }

        // Only escrituráveis notes with an access key are summed. Struck-through rows appear above
        // but are left out, so the total can differ from the sum of the visible rows.
        var validas = notas.Where(n => n.Escrituravel && n.ChaveAcesso != null).ToList();
        ws.Cell(linha, 1).Value = "TOTAL (válidas)";
        ws.Cell(linha, 3).Value = validas.Count;
        ws.Cell(linha, 12).Value = validas.Sum(n => n.ValorServico);
        ws.Cell(linha, 13).Value = validas.Sum(n => n.ValorIss);
        ws.Cell(linha, 14).Value = validas.Sum(n => n.ValorIssRetido);
        ws.Cell(linha, 15).Value = validas.Sum(n => n.ValorIrrfRetido);
        ws.Cell(linha, 16).Value = validas.Sum(n => n.ValorPisRetido);
        ws.Cell(linha, 17).Value = validas.Sum(n => n.ValorCofinsRetido);
        ws.Cell(linha, 18).Value = validas.Sum(n => n.ValorCsllRetido);
        ws.Cell(linha, 19).Value = validas.Sum(n => n.ValorInssRetido);
        ws.Cell(linha, 20).Value = validas.Sum(n => n.TotalRetido);
        ws.Cell(linha, 21).Value = validas.Sum(n => n.ValorLiquido);
        ws.Cell(linha, 22).Value = validas.Sum(n => n.ValorIbs);
        ws.Cell(linha, 23).Value = validas.Sum(n => n.ValorCbs);
        ws.Row(linha).Style.Font.Bold = true;
        ws.Range(linha, 1, linha, cab.Length).Style.Border.TopBorder = XLBorderStyleValues.Thin;

        // The range runs down to the totals row so the sums get the same format as the notes.
        ws.Range(5, 12, linha, 23).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(5, 4, linha, 4).Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
        // Column 2 is set to text so Excel keeps its values as written instead of turning them
        // into numbers.
        ws.Range(5, 2, linha, 2).Style.NumberFormat.Format = "@";
        ws.SheetView.FreezeRows(4);
        // The filter starts at the header and stops at linha - 1, so sorting never moves the
        // totals row. For example, 3 notes fill rows 5 to 7, the total goes on row 8, and the
        // filter covers rows 4 to 7. With no notes there is nothing to filter.
        if (linha > 5) ws.Range(4, 1, linha - 1, cab.Length).SetAutoFilter();
        // Sizing starts at row 4 so the title in row 1 does not widen column 1. It stops at row
        // 300 to limit the work on long lists.
        ws.Columns().AdjustToContents(4, Math.Min(linha, 300));
        // This runs after the auto-size so that column 11 never ends up wider than 60.
        ws.Column(11).Width = Math.Min(ws.Column(11).Width, 60);

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Um item do pacote: a nota e o caminho (absoluto) do XML e do PDF — null se aquele arquivo não existe. A estrutura de pastas dentro do ZIP não depende da pasta no disco.</summary>
    public sealed record ItemZip(NotaFiscalBase Nota, string? CaminhoXml, string? CaminhoPdf);

    /// <summary>Grava o ZIP em <paramref name="destino"/>, entrada a entrada (um arquivo por vez — pacote grande não precisa estar em memória). A planilha, se dada, entra na raiz com o nome <paramref name="nomePlanilha"/>. Devolve quantos arquivos de nota entraram (ignora os que não existem).</summary>
    public static int GerarZip(string destino, IReadOnlyList<ItemZip> itens, byte[]? planilha, string nomePlanilha = "Notas.xlsx")
    {
        ArgumentNullException.ThrowIfNull(itens);

        // Grava num temporário ao lado e move no fim: se der erro no meio, não fica um ZIP pela metade no lugar do antigo.
        var tmp = destino + ".tmp";
        var gravados = 0;
        // File.Create truncates any .tmp left behind by an earlier failed run.
        using (var fs = File.Create(tmp))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Entry names are compared ignoring case, so "XML/a.xml" and "XML/A.XML" count as the
            // same name.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in itens)
                foreach (var (pasta, caminho) in new[] { ("XML", item.CaminhoXml), ("PDF", item.CaminhoPdf) })
                {
                    // Missing files are skipped without error and are not counted in gravados.
                    if (caminho is null || !File.Exists(caminho)) continue;
                    var nome = pasta + "/" + NomeArquivo(item.Nota, Path.GetExtension(caminho));
                    // O XML e o PDF da mesma nota saem com nome igual em pastas diferentes; se repetir no mesmo caminho, desambigua com um sufixo.
                    var tentativa = 2;
                    while (!usados.Add(nome))
                    {
                        // The same number and key for two items produce "XML/NFSe_12_K.xml", then
                        // "XML/NFSe_12_K_2.xml", then "_3". The extension comes from the file on
                        // disk.
                        nome = $"{pasta}/{Path.GetFileNameWithoutExtension(NomeArquivo(item.Nota, ""))}_{tentativa}{Path.GetExtension(caminho)}";
                        tentativa++;
                    }
                    zip.CreateEntryFromFile(caminho, nome, CompressionLevel.Optimal);
                    gravados++;
                }
            // The spreadsheet goes in the root of the ZIP, after all note files.
            if (planilha is not null)
                using (var s = zip.CreateEntry(nomePlanilha, CompressionLevel.Optimal).Open())
                    s.Write(planilha);
        }
        // The move runs only after the archive is disposed and its central directory is written.
        // If an exception happens earlier, the old destino stays as it was.
        File.Move(tmp, destino, overwrite: true);
        return gravados;
    }

    /// <summary>Nome do arquivo no pacote: número da nota + chave (única por nota): "NFSe_1234_3505708….xml" / ".pdf". Sem número cai no número DPS (ou "sem-numero"); sem chave, no Id. Caracteres ilegais em nome de arquivo viram "_".</summary>
    private static string NomeArquivo(NotaFiscalBase n, string extensao)
    {
        // An emitted note without a number becomes, for example, "DPS57".
        var numero = n.NumeroNFSe ?? (n is NotaEmitida e ? $"DPS{e.NumeroDps}" : "sem-numero");
        var chave = n.ChaveAcesso ?? n.Id.ToString("N");
        var nome = $"NFSe_{numero}_{chave}";
        // This runs on the full name, so illegal characters in both the number and the key are
        // replaced.
        foreach (var ilegal in Path.GetInvalidFileNameChars())
            nome = nome.Replace(ilegal, '_');
        return nome + extensao;
    }
}
