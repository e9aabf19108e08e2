/*
 * Draws the DANFSe page on a PDFsharp XGraphics, running the sections from top to bottom. Desenho
 * holds the graphics, the parsed Dados, the note status and the preview flag. It also holds the
 * layout constants, the fonts and the vertical cursor _y shared by every section method. Executar
 * is the entry point: header and identification set _y to fixed positions, later sections advance
 * it, the stub uses absolute coordinates, and the watermark is drawn last. In preview mode the
 * key, number, status and QR code are replaced with notices.
 */
using System;
using System.IO;
using System.IO.Compression;
using EmissorNFSe.Domain.Enums;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using QRCoder;

namespace EmissorNFSe.Infrastructure.Documentos;

public static partial class DanfseLocal
{
    /// <summary>Desenho do DANFSe v2.0 (NT008 r2) em A4 retrato.</summary>
    private sealed partial class Desenho
    {
        public Desenho(XGraphics g, Dados d, SituacaoNFSe? situacao, bool previa = false)
        {
            _g = g;
            _d = d;
            _situacao = situacao;
            _previa = previa;
            // One XTextFormatter is reused for every wrapped text, while plain DrawString calls go
            // straight to _g.
            _tf = new XTextFormatter(_g);
        }

        private readonly XGraphics _g;
        private readonly Dados _d;
        private readonly SituacaoNFSe? _situacao;
        private readonly bool _previa;
        private readonly XTextFormatter _tf;

        // Tudo em cm (o "y" parte do canto superior da página, sem precisar de UnitPoint)
        private const double X0 = 0.30;     // margem à margem
        private const double Larg = 20.40;  // largura útil (21,0 − 2 × 0,3)
        private const double Col = 5.09;    // largura de uma das quatro colunas
        private static readonly XBrush Vermelho = new XSolidBrush(XColor.FromArgb(255, 0, 0));
        /// <summary>
        /// Left edges of the four columns, about 5.1 cm apart, with the first at the margin.
        /// </summary>
        private static readonly double[] Xs = { 0.30, 5.41, 10.51, 15.62 };
        private const double RotuloAlt = 0.63;
        private const double IdentAlt = 0.67;

        /// <summary>
        /// _y is the top of the next row in cm; _economia accumulates height saved by suppressed
        /// sections and skipped rows.
        /// </summary>
        private double _y;
        private double _economia;

        /// <summary>
        /// 1 cm is 72 / 2.54 ≈ 28.35 points, so Larg of 20.40 cm is about 578.3 pt.
        /// </summary>
        private static double Cm(double cm) => cm * 72.0 / 2.54;

        private static readonly XFont TituloBloco = new("Arial", 7, XFontStyleEx.Bold);
        private static readonly XFont RotuloCampo = new("Arial", 6, XFontStyleEx.Bold);
        private static readonly XFont RotuloIdent = new("Arial", 7, XFontStyleEx.Bold);
        private static readonly XFont Conteudo = new("Microsoft Sans Serif", 7, XFontStyleEx.Regular);
        private static readonly XFont Cabecalho = new("Arial", 9, XFontStyleEx.Bold);
        private static readonly XFont Municipio = new("Microsoft Sans Serif", 8, XFontStyleEx.Regular);
        private static readonly XFont Pequena = new("Microsoft Sans Serif", 6, XFontStyleEx.Regular);
        private static readonly XBrush Sombra = new XSolidBrush(XColor.FromArgb(242, 242, 242));
        private static readonly XPen Linha = new(XColors.Black, 0.5);
        private static readonly XPen Borda = new(XColors.Black, 1.0);

        // --- Cabeçalho; Município / Ambiente Gerador; Tipo de Ambiente ----------------------

        public void Executar()
        {
            // 1. Borda do documento
            _g.DrawRectangle(Borda, Cm(0.2), Cm(0.2), Cm(20.6), Cm(29.3));

            // 2. Cabeçalho
            BlocoCabecalho();

            // 3. Identificação
            BlocoIdentificacao();

            // 4. Prestador / fornecedor
            BlocoPrestador();

            // 5. Tomador / adquirente
            BlocoTomador();

            // 6. Destinatário da operação
            BlocoDestinatario();

            // 7. Intermediário da operação
            BlocoIntermediario();

            // 8. Serviço prestado
            BlocoServico();

            // 9. Tributação Municipal (ISSQN)
            BlocoTributacaoMunicipal();

            // 10. Tributação Federal (exceto CBS)
            BlocoTributacaoFederal();

            // 11. Tributação IBS / CBS
            BlocoIbsCbs();

            // 12. Valor total da NFS-e
            BlocoValorTotal();

            // 13. Informações Complementares (NT008 r2)
            BlocoInformacoesComplementares();

            // Canhoto = comprovante de entrega, recorte no rodapé
            BlocoCanhoto();

            // Drawn last so the diagonal text lies over every section.
            MarcaDagua();
        }

        private void BlocoCabecalho()
        {
            // The header band spans 1.16 cm from the top margin, and the logo, title and
            // municipality all sit inside it.
            _g.DrawRectangle(Sombra, Cm(X0), Cm(X0), Cm(Larg), Cm(1.16));

            // Logotipo institucional com 4 cm de largura, centrado verticalmente
            // na faixa do título.
            var logo = LogoNfse();
            // When there is no embedded logo, its space is simply left blank.
            if (logo is not null)
            {
                using var ms = new MemoryStream(logo);
                using var img = XImage.FromStream(ms);
                // The height keeps the image's aspect ratio at 4 cm wide and is centred in a 0.85
                // cm band starting at 0.44 cm. A 400 × 80 px logo is 0.8 cm tall and drawn from
                // 0.465 cm.
                var alt = 4.0 * img.PixelHeight / img.PixelWidth;
                _g.DrawImage(img, Cm(0.49), Cm(0.44 + (0.85 - alt) / 2), Cm(4.0), Cm(alt));
            }
            var ambSemValor = _d.V(_d.Dps, "tpAmb") == "2";
            // The preview notice wins over the homologation notice. When a third, red line is
            // needed, the two title lines start higher (0.36 instead of 0.50 cm) to make room.
            var cab = _previa ? "PRÉ-VISUALIZAÇÃO - SEM VALOR FISCAL" : ambSemValor ? "NFS-e SEM VALIDADE JURÍDICA" : null;
            var alt0 = cab is null ? 0.50 : 0.36;
            _g.DrawString("DANFSe v2.0", Cabecalho, XBrushes.Black,
                new XRect(Cm(5.41), Cm(alt0), Cm(10.19), Cm(0.36)), XStringFormats.TopCenter);
            _g.DrawString("Documento Auxiliar da NFS-e", Cabecalho, XBrushes.Black,
                new XRect(Cm(5.41), Cm(alt0 + 0.36), Cm(10.19), Cm(0.36)), XStringFormats.TopCenter);
            if (cab is not null)
            {
                _g.DrawString(cab, Cabecalho, Vermelho,
                    new XRect(Cm(5.41), Cm(alt0 + 0.72), Cm(10.19), Cm(0.36)), XStringFormats.TopCenter);
            }
            var cLoc = _d.V(_d.Dps, "cLocEmi");
            // The name comes from the NFS-e xLocEmi and the UF from emit, each falling back to the
            // IBGE table looked up by cLocEmi.
            var nomeMun = _d.V(_d.Inf, "xLocEmi") ?? Mun(cLoc)?.NomeMunicipio;
            var uf = _d.V(_d.Emit, "enderNac", "UF") ?? Mun(cLoc)?.Uf;
            // The text is truncated to 47 characters and wrapped in a two-line box one column
            // wide.
            _tf.DrawString(Truncar("Município: " + (nomeMun ?? "-") + (uf == null ? "" : " / " + uf), 47) ?? "-",
                Municipio, XBrushes.Black, new XRect(Cm(15.62), Cm(0.32), Cm(Col), Cm(0.64)), XStringFormats.TopLeft);
            _g.DrawString("Ambiente Gerador: " + _d.V(_d.Inf, "ambGer") switch
            {
                "1" => "Prefeitura",
                "2" => "Sistema Nacional NFS-e",
                var x => x ?? "-"
            }, Pequena, XBrushes.Black, new XRect(Cm(15.62), Cm(0.97), Cm(Col), Cm(0.24)), XStringFormats.TopLeft);
            _g.DrawString("Tipo de Ambiente: " + _d.V(_d.Dps, "tpAmb") switch
            {
                "1" => "Produção",
                "2" => "Homologação",
                var x => x ?? "-"
            }, Pequena, XBrushes.Black, new XRect(Cm(15.62), Cm(1.22), Cm(Col), Cm(0.24)), XStringFormats.TopLeft);
            // _y is set absolutely, so the header does not depend on anything drawn before it.
            _y = 1.48;
        }

        // --- Identificação: chave de acesso, número/competência/datas, QR Code ---

        private void BlocoIdentificacao()
        {
            LinhaDivisoria(_y);
            // In a preview the Id is "PREVIA", which has no "NFS" prefix and is returned as is. It
            // is neither shown nor encoded, because the preview branches replace both.
            var id = IdNfse();
            Campo(X0, _y, 15.3, 0.77, "CHAVE DE ACESSO DA NFS-E", _previa ? "SERÁ GERADA PELO GOVERNO NA EMISSÃO" : id, true);
            // Rows step 0.79 cm after the taller key cell and 0.69 cm after each identification
            // row.
            var y2 = _y + 0.79;
            Campo(Xs[0], y2, Col, IdentAlt, "NÚMERO DA NFS-E", _previa ? "Definido na emissão" : _d.V(_d.Inf, "nNFSe"), true);
            Campo(Xs[1], y2, Col, IdentAlt, "COMPETÊNCIA DA NFS-E", Data(_d.V(_d.Dps, "dCompet")), true);
            Campo(Xs[2], y2, Col, IdentAlt, "DATA E HORA DA EMISSÃO DA NFS-E", DataHora(_d.V(_d.Inf, "dhProc")), true);
            var y3 = y2 + 0.69;
            Campo(Xs[0], y3, Col, IdentAlt, "NÚMERO DA DPS", _d.V(_d.Dps, "nDPS"), true);
            Campo(Xs[1], y3, Col, IdentAlt, "SÉRIE DA DPS", _d.V(_d.Dps, "serie"), true);
            Campo(Xs[2], y3, Col, IdentAlt, "DATA E HORA DA EMISSÃO DA DPS", DataHora(_d.V(_d.Dps, "dhEmi")), true);
            var y4 = y3 + 0.69;
            _g.DrawRectangle(Sombra, Cm(Xs[0]), Cm(y4), Cm(Col), Cm(IdentAlt));
            Campo(Xs[0], y4, Col, IdentAlt, "EMITENTE DA NFS-e", _d.TpEmit switch
            {
                "1" => "Prestador",
                "2" => "Tomador",
                "3" => "Intermediário",
                var x => x
            }, true);
            Campo(Xs[1], y4, Col, IdentAlt, "SITUAÇÃO DA NFS-e", _previa ? "Prévia - não transmitida" : Truncar(_d.V(_d.Inf, "cStat") switch
            {
                "100" => "NFS-e Gerada",
                "101" => "NFS-e de Substituição Gerada",
                "102" => "NFS-e de Decisão Judicial",
                "103" => "NFS-e Avulsa",
                var x => x
            }, 40), true);
            // finNFSe is searched anywhere inside the DPS IBSCBS group, and absent means a regular
            // note.
            Campo(Xs[2], y4, Col, IdentAlt, "FINALIDADE", Finalidade(Dados.D(_d.IbsDps, "finNFSe")), true);
            // QR Code da consulta pública, no canto direito da identificação (banda rente ao cabeçalho)
            if (_previa)
            {
                var tracejado = new XPen(XColor.FromArgb(255, 0, 0), 0.8) { DashStyle = XDashStyle.Dash };
                _g.DrawRectangle(tracejado, Cm(17.48), Cm(1.67), Cm(1.52), Cm(1.52));
                _tf.DrawString("QR Code após a emissão", Pequena, XBrushes.Black,
                    new XRect(Cm(17.55), Cm(2.05), Cm(1.4), Cm(1.0)), XStringFormats.TopLeft);
                _tf.DrawString("Documento de conferência gerado antes da transmissão. Não tem validade fiscal e não substitui a NFS-e.", Pequena,
                    Vermelho, new XRect(Cm(15.80), Cm(3.30), Cm(4.80), Cm(0.95)), XStringFormats.TopLeft);
            }
            else
            {
                // The QR code encodes the public consultation address followed by the access key
                // without its NFS prefix.
                DesenharQr(17.48, 1.67, 1.52, UrlConsultaPublica + id);
                _tf.DrawString("A autenticidade desta NFS-e pode ser verificada pela leitura deste código QR ou pela consulta da chave de acesso no portal nacional da NFS-e",
                    Pequena, XBrushes.Black, new XRect(Cm(15.80), Cm(3.30), Cm(4.80), Cm(0.95)), XStringFormats.TopLeft);
            }
            // Fixed end of the identification band, below the QR code and its caption, whatever
            // the fields above consumed.
            _y = 4.34;
        }

        private string? IdNfse()
        {
            var raw = (string?)_d.Inf.Attribute("Id");
            // Strips the NFS prefix from the Id attribute, so "NFS123" gives "123". A missing
            // attribute gives null, and any other value passes through.
            return raw is { Length: > 3 } && raw.StartsWith("NFS", StringComparison.Ordinal) ? raw[3..] : raw;
        }

        /// <summary>Marca d'água diagonal: prévia sem valor fiscal, nota cancelada ou substituída.</summary>
        private void MarcaDagua()
        {
            var texto = _previa
                ? "SEM VALOR FISCAL"
                : _situacao switch
                {
                    SituacaoNFSe.Cancelada => "CANCELADA",
                    SituacaoNFSe.Substituida => "SUBSTITUÍDA",
                    _ => null
                };
            // Only cancelled or substituted notes, or a preview, get a watermark; other statuses
            // and null draw nothing.
            if (texto is null)
            {
                return;
            }

            var fonte = new XFont("Arial", _previa ? 68 : 60, _previa ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            // The transforms are applied inside a saved state and undone by Restore, so nothing
            // drawn afterwards inherits the rotation.
            var estado = _g.Save();
            // Moves the origin to about the page centre (10.5 cm, 15.0 cm) and rotates by −55°, so
            // text centred on the origin runs diagonally upward.
            _g.TranslateTransform(Cm(10.5), Cm(15.0));
            _g.RotateTransform(-55.0);
            // The preview colour has alpha 90 of 255, so the mark is translucent; the status marks
            // use opaque grey.
            var cor = _previa ? XColor.FromArgb(90, 166, 166, 166) : XColor.FromArgb(166, 166, 166);
            _g.DrawString(texto, fonte, new XSolidBrush(cor), new XPoint(0, 0), XStringFormats.Center);
            _g.Restore(estado);
        }
    }
}
