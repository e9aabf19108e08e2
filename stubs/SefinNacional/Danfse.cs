// Stands in for the national DANFSe download: a one-page PDF, written by hand (Helvetica, WinAnsi), with the key,
// number, issuer, taker, values and state of a note held by this server.
using System.Globalization;
using System.Text;

namespace SefinNacional;

/// <summary>
/// Writes the lines as one Latin-1 text stream, then writes the five objects in order while
/// recording each one's byte offset, which the xref table and startxref must match exactly. The
/// stream object comes last so that its bytes follow its header.
/// </summary>
internal static class DanfsePdf
{
    public static byte[] Gerar(Nota n)
    {
        var p = n.Partes;
        string[] linhas =
        [
            "DANFSe - Documento Auxiliar da NFS-e",
            "",
            "Chave de acesso: " + n.Chave,
            "Número da NFS-e: " + n.Numero.ToString(CultureInfo.InvariantCulture),
            "Data e hora do processamento: " + n.DhProc,
            "Emitente: " + p.Emitente + (p.NomeEmitente is null ? "" : " - " + p.NomeEmitente),
            "Tomador: " + (p.Tomador is null ? "não identificado" : p.Tomador + (p.NomeTomador is null ? "" : " - " + p.NomeTomador)),
            "Valor do serviço: R$ " + Moeda(n.ValorServico),
            "Valor líquido: R$ " + Moeda(n.ValorLiquido),
            "Situação: " + (n.Cancelada ? "CANCELADA" : "Normal")
        ];

        var conteudo = new StringBuilder("BT /F1 11 Tf 50 790 Td 16 TL\n");
        foreach (var linha in linhas)
            conteudo.Append('(').Append(Escapar(linha)).Append(") Tj T*\n");
        conteudo.Append("ET\n");
        var fluxo = Latin1(conteudo.ToString());

        string[] objetos =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {fluxo.Length} >>\nstream\n"
        ];

        using var ms = new MemoryStream();
        void Escrever(string s) => ms.Write(Latin1(s));
        Escrever("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var posicoes = new long[objetos.Length];
        for (var i = 0; i < objetos.Length; i++)
        {
            posicoes[i] = ms.Position;
            Escrever($"{i + 1} 0 obj\n{objetos[i]}");
            if (i == objetos.Length - 1)
            {
                ms.Write(fluxo);
                Escrever("\nendstream");
            }

            Escrever("\nendobj\n");
        }

        var xref = ms.Position;
        var tabela = new StringBuilder($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var pos in posicoes)
            tabela.Append(pos.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        tabela.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Escrever(tabela.ToString());
        return ms.ToArray();
    }

    /// <summary>
    /// Brazilian separators: 1234.5 gives 1,234.50, then 1.234,50.
    /// </summary>
    private static string Moeda(decimal v)
        => v.ToString("#,##0.00", CultureInfo.InvariantCulture).Replace(',', '_').Replace('.', ',').Replace('_', '.');

    /// <summary>Characters outside Latin-1 become '?', control characters spaces; the PDF string delimiters are escaped.</summary>
    private static string Escapar(string s)
        => new string(s.Select(c => c > '\u00ff' ? '?' : c < ' ' ? ' ' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);
}
