/*
 * Shared helpers of the DANFSe drawing. Low-level routines draw a block title, a
 * suppressed-section notice, a labelled field or a QR code at the current vertical position _y.
 * Formatters turn raw XML text into printed form: document numbers, addresses, municipality names,
 * dates, money and percentages. Drawing helpers work in centimetres and convert through Cm.
 * Formatters return null when there is nothing to show, and Campo then prints that as a dash.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using EmissorNFSe.Domain.ValueObjects;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using QRCoder;

namespace EmissorNFSe.Infrastructure.Documentos;

public static partial class DanfseLocal
{
    /// <summary>NFS-e do Sistema Nacional, leiaute DANFSe v2.0 NT008 r2.</summary>
    private sealed partial class Desenho
    {
        // --- Auxiliares de desenho e formatação ------------------------------------------

        private void Titulo(string texto, double alt = RotuloAlt)
        {
            // Draws the divider and the shaded label cell in the first column without moving _y.
            // The block's first row of fields therefore shares this line and starts at column 2.
            LinhaDivisoria(_y);
            _g.DrawRectangle(Sombra, Cm(Xs[0]), Cm(_y), Cm(Col), Cm(alt));
            _g.DrawString(texto, TituloBloco, XBrushes.Black,
                new XRect(Cm(Xs[0] + 0.05), Cm(_y + 0.08), Cm(Col - 0.1), Cm(X0)), XStringFormats.TopLeft);
        }

        /// <summary>Seção do leiaute que a fonte não informa — sai do extrato com um aviso em vez de ficar vazia.</summary>
        private void Suprimido(string texto)
        {
            LinhaDivisoria(_y);
            _g.DrawString(texto, TituloBloco, XBrushes.Black,
                new XRect(Cm(X0), Cm(_y + 0.06), Cm(Larg), Cm(0.26)), XStringFormats.TopCenter);
            // BlocoServico caps the description height at RotuloAlt + _economia + 2.2 cm. Notices
            // drawn before it (taker, destination, intermediary) therefore leave more room for the
            // description.
            _economia += 1.57;
            _y += 0.34;
        }

        private void ProximaLinha() => _y += 0.64;

        private void LinhaDivisoria(double y)
            => _g.DrawLine(Linha, Cm(X0), Cm(y), Cm(X0 + Larg), Cm(y));

        private void Rotulo(double x, double y, string rotulo, bool identificacao = false)
            => _g.DrawString(rotulo, identificacao ? RotuloIdent : RotuloCampo, XBrushes.Black,
                new XRect(Cm(x + 0.05), Cm(y + 0.05), Cm(Larg), Cm(0.25)), XStringFormats.TopLeft);

        private void Campo(double x, double y, double larg, double alt, string rotulo, string? valor,
            bool identificacao = false, bool destaque = false, bool semTraco = false)
        {
            // Blank values print as "-" unless semTraco asks for an empty cell. The value box
            // starts below the label, at 0.34 cm in identification cells and X0 elsewhere. The box
            // is at least X0 tall, so a field whose alt is under twice X0 still gets room.
            Rotulo(x, y, rotulo, identificacao || destaque);
            var texto = string.IsNullOrWhiteSpace(valor) ? (semTraco ? "" : "-") : valor;
            _tf.DrawString(texto, Conteudo, XBrushes.Black,
                new XRect(Cm(x + 0.05), Cm(y + (identificacao ? 0.34 : X0)), Cm(larg - 0.1), Cm(Math.Max(alt - X0, X0))),
                XStringFormats.TopLeft);
        }

        private void DesenharQr(double x, double y, double lado, string conteudo)
        {
            using var gerador = new QRCodeGenerator();
            using var dados = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
            var matriz = dados.ModuleMatrix;
            // Module size in points: a 25-module matrix on a 1.52 cm side gives about 43.09 / 25 ≈
            // 1.72 pt per module.
            var m = Cm(lado) / matriz.Count;
            for (var linha = 0; linha < matriz.Count; linha++)
            {
                for (var coluna = 0; coluna < matriz[linha].Length; coluna++)
                {
                    if (matriz[linha][coluna])
                    {
                        // Each dark square is drawn 0.05 pt larger than the module, so
                        // neighbouring modules overlap slightly rather than meeting edge to edge.
                        _g.DrawRectangle(XBrushes.Black, Cm(x) + coluna * m, Cm(y) + linha * m, m + 0.05, m + 0.05);
                    }
                }
            }
        }

        private string? Documento(XElement? p)
        {
            if (p is null)
            {
                return null;
            }

            // CNPJ is preferred to CPF, and a number DocumentoFederal does not accept is shown as
            // written. Without either, NIF is used, and a cNaoNIF element alone prints a fixed
            // notice.
            var cnpjCpf = _d.V(p, "CNPJ") ?? _d.V(p, "CPF");
            if (cnpjCpf is not null)
                return DocumentoFederal.TryParse(cnpjCpf, out var d) ? d.Formatado() : cnpjCpf;

            return _d.V(p, "NIF") ?? (_d.V(p, "cNaoNIF") is not null ? "NIF não informado" : null);
        }

        /// <summary>
        /// Logradouro, número, complemento e bairro do endereço, reunidos na linha "Endereço".
        /// </summary>
        private static string? Endereco(XElement? end)
        {
            string? Campo(string n) => end?.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim() is { Length: > 0 } v ? v : null;
            if (end is null)
            {
                return null;
            }

            // Only non-empty parts are joined, so an address with street and district only reads
            // "street, district".
            var partes = new[] { Campo("xLgr"), Campo("nro"), Campo("xCpl"), Campo("xBairro") }.Where(s => s is not null);
            var texto = string.Join(", ", partes);
            return texto.Length > 0 ? texto : null;
        }

        /// <summary>
        /// Nome do município e sigla da UF a partir do código IBGE de 7 dígitos.
        /// </summary>
        private static (string? NomeMunicipio, string? Uf)? Mun(string? cMun)
            => cMun is not null && Municipios().TryGetValue(cMun, out var m) ? m : null;

        private static string? MunicipioUf(string? cMun, string? ufXml)
        {
            if (cMun is null)
            {
                return null;
            }

            var m = Mun(cMun);
            // The UF from the XML wins over the table's. An unknown code prints the code itself as
            // the name, so code X with UF SP gives "X / SP".
            var uf = ufXml ?? m?.Uf ?? "-";
            return Truncar((m?.NomeMunicipio ?? cMun) + " / " + uf, 37);
        }

        /// <summary>"código IBGE do município / CEP (00.000-000)".</summary>
        private static string? IbgeCep(string? cMun, string? cep)
        {
            if (cMun is null && cep is null)
            {
                return null;
            }

            // Only an 8-character CEP is reformatted, "12345678" becoming "12.345-678". Any other
            // length passes through as is.
            var cepFormatado = cep is { Length: 8 } ? $"{cep[..2]}.{cep.Substring(2, 3)}-{cep[5..]}" : cep;
            return (cMun ?? "-") + " / " + (cepFormatado ?? "-");
        }

        private static string? Telefone(string? f) => Truncar(f, 20);

        private static string? Data(string? iso)
            => DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString("dd/MM/yyyy", PtBr) : iso;

        private static string? DataHora(string? iso)
        {
            if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                return iso;
            }

            // d.DateTime keeps the clock time written in the string and drops the offset, so the
            // time prints as issued rather than converted to local time.
            return d.DateTime.ToString("dd/MM/yyyy HH:mm:ss", PtBr);
        }

        private static string? Moeda(string? v)
            => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? Moeda(d) : null;

        private static string? Moeda(decimal? v)
            => v is null ? null : "R$ " + v.Value.ToString("N2", PtBr);

        private static string? Percentual(string? v)
            => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d.ToString("0.00", PtBr) + "%" : null;

        private static string? Juntar(params string?[] partes)
            => partes.All(string.IsNullOrEmpty) ? null : string.Join(" / ", partes.Select(p => string.IsNullOrEmpty(p) ? "-" : p));

        private static decimal? Soma(params string?[] valores)
        {
            decimal? t = null;
            foreach (var v in valores)
            {
                if (decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                    t = (t ?? 0) + d;
            }
            // Unparseable entries are skipped. With none parsed the result is 0, not null, so
            // callers always get a number.
            return t ?? 0;
        }

        private static string? Finalidade(string? finNFSe) => finNFSe is null or "0" ? "NFS-e regular" : finNFSe;
    }
}
