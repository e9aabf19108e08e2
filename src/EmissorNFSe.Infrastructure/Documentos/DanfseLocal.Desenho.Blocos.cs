/*
 * Draws the body sections of the DANFSe in page order. Each method reads nullable groups from
 * Dados and advances the shared cursor _y row by row. Rows are four columns wide at Xs, and
 * ProximaLinha moves 0.64 cm after each row. A section whose source group is absent becomes a
 * one-line notice through Suprimido, which also banks height in _economia. Coded values map to
 * printed text through switch expressions, and unknown codes fall through unchanged. The service
 * description takes variable height, so every later section's position depends on it, while the
 * stub at the bottom uses fixed coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;

namespace EmissorNFSe.Infrastructure.Documentos;

public static partial class DanfseLocal
{
    /// <summary>NFS-e do Sistema Nacional, leiaute DANFSe v2.0 NT008 r2.</summary>
    private sealed partial class Desenho
    {
        private void BlocoPrestador()
        {
            var p = _d.Prest;
            // The NFS-e emit group describes the issuer, so it fills in provider data only when
            // the provider issued the note (tpEmit "1"). When the taker or intermediary issued it,
            // only the DPS prest group is used.
            var emitProprio = _d.TpEmit == "1" ? _d.Emit : null;

            var cMunPrest = _d.V(p, "end", "endNac", "cMun") ?? _d.V(emitProprio, "enderNac", "cMun");

            // Each provider field comes from the DPS first, and from emit only when the DPS lacks
            // it.
            string? ValorPrestador(params string[] c) => _d.V(p, c) ?? _d.V(emitProprio, c);

            Titulo("PRESTADOR / FORNECEDOR");
            Campo(Xs[1], _y, Col, RotuloAlt, "CNPJ / CPF / NIF", Documento(p) ?? Documento(emitProprio));
            Campo(Xs[2], _y, Col, RotuloAlt, "Indicador Municipal (Inscrição)", ValorPrestador("IM"));
            Campo(Xs[3], _y, Col, RotuloAlt, "Telefone", Telefone(ValorPrestador("fone")));
            ProximaLinha();
            Campo(Xs[0], _y, 10.19, RotuloAlt, "Nome / Nome Empresarial", Truncar(ValorPrestador("xNome"), 77));
            Campo(Xs[2], _y, Col, RotuloAlt, "Município / Sigla UF", MunicipioUf(cMunPrest, _d.V(emitProprio, "enderNac", "UF")));
            Campo(Xs[3], _y, Col, RotuloAlt, "Código IBGE / CEP", IbgeCep(cMunPrest, _d.V(p, "end", "endNac", "CEP") ?? _d.V(emitProprio, "enderNac", "CEP")));
            ProximaLinha();
            // The DPS address sits under end and emit's under enderNac. Endereco reads the
            // street-level children of whichever element is found.
            Campo(Xs[0], _y, 10.19, RotuloAlt, "Endereço", Truncar(Endereco(Dados.Filho(p, "end") ?? Dados.Filho(emitProprio, "enderNac")), 77));
            Campo(Xs[2], _y, 10.19, RotuloAlt, "E-mail", Truncar(ValorPrestador("email"), 77));
            ProximaLinha();

            var reg = Dados.Filho(p, "regTrib");
            Campo(Xs[0], _y, Col, RotuloAlt, "Simples Nacional na Data de Competência", _d.V(reg, "opSimpNac") switch
            {
                "1" => "Não Optante",
                "2" => "Optante - MEI",
                "3" => "Optante - ME/EPP",
                var x => x
            });
            Campo(Xs[1], _y, 10.19, RotuloAlt, "Regime de Apuração Tributária pelo SN", Truncar(_d.V(reg, "regApTribSN") switch
            {
                "1" => "Regime de apuração dos tributos federais e municipal pelo Simples Nacional",
                "2" => "Regime de apuração dos tributos federais pelo SN e o ISSQN por fora do SN",
                "3" => "Regime de apuração dos tributos federais e municipal por fora do SN",
                var x => x
            }, 77));
            ProximaLinha();
        }

        private void BlocoTomador()
            => Pessoa("TOMADOR / ADQUIRENTE", _d.Toma, "TOMADOR/ADQUIRENTE DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", comIm: true);

        /// <summary>
        /// Destinatário separado do tomador: o leiaute o traz quando a entrega é para pessoa
        /// diferente de quem contrata e paga. Ausente, o tomador é o destinatário quando indDest = 0.
        /// </summary>
        private void BlocoDestinatario()
        {
            // The destination group is looked for only inside the DPS IBSCBS group. Without that
            // group, the notice always says the destination is not identified.
            var dest = Dados.Filho(_d.IbsDps, "dest");
            if (dest is null)
            {
                // indDest is searched anywhere inside IBSCBS, and an absent value counts as "0". A
                // taker must also be present, otherwise the notice cannot point to one.
                if (_d.IbsDps is not null && _d.Toma is not null && (Dados.D(_d.IbsDps, "indDest") ?? "0") == "0")
                {
                    Suprimido("O DESTINATÁRIO É O PRÓPRIO TOMADOR/ADQUIRENTE DA OPERAÇÃO");
                }
                else
                {
                    Suprimido("DESTINATÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e");
                }

                return;
            }

            // A null notice text is passed here only because dest is known to be non-null, so
            // Pessoa never reaches Suprimido with it.
            Pessoa("DESTINATÁRIO DA OPERAÇÃO", dest, null, comIm: false);
        }

        private void BlocoIntermediario()
            => Pessoa("INTERMEDIÁRIO DA OPERAÇÃO", _d.Interm, "INTERMEDIÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", comIm: true);

        /// <summary>
        /// Extrato de Tomador/Destinatário/Intermediário — identificação, contato e
        /// endereço, nessa ordem.
        /// </summary>
        private void Pessoa(string titulo, XElement? p, string? textoSuprimido, bool comIm)
        {
            if (p is null)
            {
                // Callers must pass a notice text whenever p can be null; the null-forgiving
                // operator assumes it.
                Suprimido(textoSuprimido!);
                return;
            }

            var cMun = _d.V(p, "end", "endNac", "cMun");
            Titulo(titulo);
            Campo(Xs[1], _y, Col, RotuloAlt, "CNPJ / CPF / NIF", Documento(p));
            // Without the municipal registration the second column is left empty, as it is for the
            // destination.
            if (comIm)
            {
                Campo(Xs[2], _y, Col, RotuloAlt, "Indicador Municipal (Inscrição)", _d.V(p, "IM"));
            }

            Campo(Xs[3], _y, Col, RotuloAlt, "Telefone", Telefone(_d.V(p, "fone")));
            ProximaLinha();
            Campo(Xs[0], _y, 10.19, RotuloAlt, "Nome / Nome Empresarial", Truncar(_d.V(p, "xNome"), 77));
            // A national address resolves the code to name and UF through the table. A foreign one
            // prints the city name here and the postal code in the next column, both as written.
            Campo(Xs[2], _y, Col, RotuloAlt, "Município / Sigla UF", cMun is not null ? MunicipioUf(cMun, null) : Truncar(_d.V(p, "end", "endExt", "xCidade"), 37));
            Campo(Xs[3], _y, Col, RotuloAlt, "Código IBGE / CEP", cMun is not null ? IbgeCep(cMun, _d.V(p, "end", "endNac", "CEP")) : _d.V(p, "end", "endExt", "cEndPost"));
            ProximaLinha();
            Campo(Xs[0], _y, 10.19, RotuloAlt, "Endereço", Truncar(Endereco(Dados.Filho(p, "end")), 77));
            Campo(Xs[2], _y, 10.19, RotuloAlt, "E-mail", Truncar(_d.V(p, "email"), 77));
            ProximaLinha();
        }

        private void BlocoServico()
        {
            // --- Serviço Prestado: cTribNac/cTribMun, NBS, local da prestação, discriminação

            Titulo("SERVIÇO PRESTADO");
            // Splits a code of exactly n characters into dot-separated groups of the given
            // lengths. "010101" with (2, 2, 2) gives "01.01.01", and "123456789" with (1, 4, 2, 2)
            // gives "1.2345.67.89". Any other length is returned untouched.
            string? Fmt(string? c, int n, params int[] p)
            {
                if (c is null || c.Length != n)
                {
                    return c;
                }

                var partes = new List<string>();
                var pos = 0;
                foreach (var i in p)
                {
                    partes.Add(c.Substring(pos, i));
                    pos += i;
                }

                return string.Join(".", partes);
            }

            // The municipal code is appended only when a national code exists. Without cTribNac
            // the cell shows "-" even if cTribMun is present.
            Campo(Xs[1], _y, Col, RotuloAlt, "Código de Tributação Nacional / Municipal",
                Fmt(_d.V(_d.Serv, "cServ", "cTribNac"), 6, 2, 2, 2) is { } tn
                    ? tn + (_d.V(_d.Serv, "cServ", "cTribMun") is { } tm ? " / " + tm : "")
                    : null);
            Campo(Xs[2], _y, Col, RotuloAlt, "Código da NBS", Fmt(_d.V(_d.Serv, "cServ", "cNBS"), 9, 1, 4, 2, 2));
            // cPaisPrestacao (prestação no exterior) não tem município — sai seco
            Campo(Xs[3], _y, Col, RotuloAlt, "Local da Prestação / Sigla UF / País",
                Truncar(_d.V(_d.Serv, "locPrest", "cLocPrestacao") is { } local
                    ? (_d.V(_d.Inf, "xLocPrestacao") ?? Mun(local)?.NomeMunicipio ?? local)
                      + " / " + (Mun(local)?.Uf ?? "-") + " / BR"
                    : _d.V(_d.Serv, "locPrest", "cPaisPrestacao"), 42));
            ProximaLinha();

            // xTribMun: "descrição definida pelo município" (NT008 r2) — cai a xTribNac se ausente
            var xTrib = _d.V(_d.Inf, "xTribMun") ?? _d.V(_d.Inf, "xTribNac");
            XFont fonteCorrida = Conteudo;
            // Prints one line of up to 170 characters above the description; _y then advances 0.4
            // cm past it.
            _tf.DrawString(Truncar(xTrib, 170) ?? "-", fonteCorrida, XBrushes.Black,
                new XRect(Cm(Xs[0] + 0.05), Cm(_y + 0.04), Cm(Larg - 0.1), Cm(0.36)), XStringFormats.TopLeft);
            _y += 0.4;
            var discriminacao = Truncar(_d.V(_d.Serv, "cServ", "xDescServ"), 1300) ?? "-";
            // Estimates wrapped lines as the measured width over the usable width in points
            // (Cm(Larg) − 6 ≈ 572 pt), rounded up, plus one per explicit newline. Text measuring
            // 1200 pt with one newline counts ceil(2.1) + 1 = 4 lines.
            var linhasDiscriminacao = Math.Max(1, (int)Math.Ceiling(_g.MeasureString(discriminacao, fonteCorrida).Width / (Cm(Larg) - 6)) +
                discriminacao.Count(ch => ch == '\n'));
            var altDiscriminacao = X0 + linhasDiscriminacao * X0;
            // Height is X0 for the label plus X0 per line, never below RotuloAlt and capped at
            // RotuloAlt + _economia + 2.2 cm. Four lines give 1.5 cm, and with nothing banked the
            // cap is 2.83 cm, so longer text gets no more room.
            var alt = Math.Max(RotuloAlt, Math.Min(altDiscriminacao, RotuloAlt + _economia + 2.2));
            Rotulo(Xs[0], _y, "Descrição do Serviço");
            _tf.DrawString(discriminacao, fonteCorrida, XBrushes.Black,
                new XRect(Cm(Xs[0] + 0.05), Cm(_y + 0.27), Cm(Larg - 0.1), Cm(alt - 0.27)), XStringFormats.TopLeft);
            _y += alt;
        }

        private void BlocoTributacaoMunicipal()
        {
            var tm = _d.TribMun;
            // Without tribMun the whole section is replaced by a single notice, including the
            // base, rate and ISSQN amount.
            if (tm is null)
            {
                Suprimido("TRIBUTAÇÃO MUNICIPAL (ISSQN) - OPERAÇÃO NÃO SUJEITA AO ISSQN");
                return;
            }

            // --- Tributação Municipal (ISSQN): tribISSQN, RET.ISSQN, local de incidência,
            // regimes especiais e imunidade/suspensão; Valores ISSQN; BM.

            Titulo("TRIBUTAÇÃO MUNICIPAL (ISSQN)");

            Campo(Xs[1], _y, Col, RotuloAlt, "Tipo de Tributação do ISSQN", _d.V(tm, "tribISSQN") switch
            {
                "1" => "Operação Tributável",
                "2" => "Imunidade",
                "3" => "Exportação de Serviço",
                "4" => "Não Incidência",
                var x => x
            });
            var cLocIncid = _d.V(_d.Inf, "cLocIncid");
            // The incidence place comes from the NFS-e cLocIncid when present, giving "name / UF /
            // BR". Otherwise the DPS result country code is printed alone.
            var localIncid = cLocIncid is null
                ? _d.V(tm, "cPaisResult")
                : (_d.V(_d.Inf, "xLocIncid") ?? Mun(cLocIncid)?.NomeMunicipio ?? cLocIncid)
                  + " / " + (Mun(cLocIncid)?.Uf ?? "-") + " / BR";
            Campo(Xs[2], _y, 10.19, RotuloAlt, "Município / Sigla UF / País de Incidência do ISSQN",
                Truncar(localIncid, 42));
            ProximaLinha();

            // Regimes especiais, imunidade e suspensão — campos opcionais do tribMun, podem
            // estar todos ausentes; nesse caso suprime a linha economizando altura.
            var tpRegTrib = _d.V(_d.Prest, "regTrib", "regEspTrib");
            var tpImunidade = _d.V(tm, "tpImunidade");
            var tpSuspensao = _d.V(tm, "exigSusp", "tpSusp");
            var nProcesso = _d.V(tm, "exigSusp", "nProcesso");

            if (tpRegTrib is not null || tpImunidade is not null || tpSuspensao is not null || nProcesso is not null)
            {
                Campo(Xs[0], _y, Col, RotuloAlt, "Regime Especial de Tributação do ISSQN", tpRegTrib switch
                {
                    "0" => "Nenhum",
                    "1" => "Ato Cooperado (Cooperativa)",
                    "2" => "Estimativa",
                    "3" => "Microempresa Municipal",
                    "4" => "Notário ou Registrador",
                    "5" => "Profissional Autônomo",
                    "6" => "Sociedade de Profissionais",
                    "9" => "Outros",
                    var x => x
                });
                Campo(Xs[1], _y, Col, RotuloAlt, "Tipo de Imunidade do ISSQN", Truncar(tpImunidade switch
                {
                    "0" => "Imunidade (tipo não informado na NFS-e)",
                    "1" => "Patrimônio, renda ou serviços, uns dos outros (CF88, Art 150, VI, a)",
                    "2" => "Templos de qualquer culto (CF88, Art 150, VI, b)",
                    "3" => "Patrimônio, renda ou serviços dos partidos políticos, entidades sindicais e instituições de educação e assistência social (CF88, Art 150, VI, c)",
                    "4" => "Livros, jornais, periódicos e o papel destinado a sua impressão (CF88, Art 150, VI, d)",
                    "5" => "Fonogramas e videofonogramas musicais produzidos no Brasil (CF88, Art 150, VI, e)",
                    var x => x
                }, 37));
                Campo(Xs[2], _y, Col, RotuloAlt, "Suspensão da Exigibilidade do ISSQN", Truncar(tpSuspensao switch
                {
                    "1" => "Exigibilidade Suspensa por Decisão Judicial",
                    "2" => "Exigibilidade Suspensa por Processo Administrativo",
                    var x => x
                }, 37));
                Campo(Xs[3], _y, Col, RotuloAlt, "Número Processo Suspensão", nProcesso);
                ProximaLinha();
            }
            else
            {
                // The row is skipped and its height added to _economia. BlocoServico has already
                // sized the description by now, so the skip mainly lets the following rows sit
                // higher.
                _economia += RotuloAlt;
            }

            // Benefício municipal — BM (tpBM, vCalcBM, vCalcDR, desconto incondicionado).
            var tpBm = _d.V(tm, "BM", "tpBM");
            // NFS-e values are preferred, with DPS figures as the fallback: vCalcBM falls back to
            // vRedBCBM, and vCalcDR to vDR.
            var vCalcBm = _d.V(_d.Valores, "vCalcBM") ?? _d.V(tm, "BM", "vRedBCBM");
            var vCalcDr = _d.Dec(_d.V(_d.Valores, "vCalcDR") ?? _d.V(_d.ValoresDps, "vDedRed", "vDR"));
            var vDescIncond = _d.V(_d.ValoresDps, "vDescCondIncond", "vDescIncond");

            if (tpBm is not null || vCalcBm is not null || vCalcDr is not null || vDescIncond is not null)
            {
                Campo(Xs[0], _y, Col, RotuloAlt, "Benefício Municipal", tpBm switch
                {
                    "1" => "Isenção",
                    "2" => "Redução da BC em 'ppBM' %",
                    "3" => "Redução da BC em R$",
                    "4" => "Alíquota Diferenciada de 'aliqDifBM' %",
                    var x => x
                });
                Campo(Xs[1], _y, Col, RotuloAlt, "Cálculo do BM", Moeda(vCalcBm));
                Campo(Xs[2], _y, Col, RotuloAlt, "Total Deduções/Reduções", Moeda(vCalcDr));
                Campo(Xs[3], _y, Col, RotuloAlt, "Desconto Incondicionado", Moeda(vDescIncond));
                ProximaLinha();
            }
            else
            {
                _economia += RotuloAlt;
            }

            Campo(Xs[0], _y, Col, RotuloAlt, "BC ISSQN", Moeda(_d.V(_d.Valores, "vBC")));
            // The applied rate from the NFS-e wins over the DPS rate, and "2.5" prints as "2,50%".
            Campo(Xs[1], _y, Col, RotuloAlt, "Alíquota Aplicada", Percentual(_d.V(_d.Valores, "pAliqAplic") ?? _d.V(tm, "pAliq")));
            Campo(Xs[2], _y, Col, RotuloAlt, "Retenção do ISSQN", _d.V(tm, "tpRetISSQN") switch
            {
                "1" => "Não Retido",
                "2" => "Retido pelo Tomador",
                "3" => "Retido pelo Intermediário",
                var x => x
            });
            Campo(Xs[3], _y, Col, RotuloAlt, "ISSQN Apurado", Moeda(_d.V(_d.Valores, "vISSQN")));
            ProximaLinha();
        }

        private void BlocoTributacaoFederal()
        {
            var tf = _d.TribFed;
            // When tribFed is absent the section is still drawn, with each cell printing "-".
            var pis = Dados.Filho(tf, "piscofins");

            // --- Tributação Federal (exceto CBS): IRRF, contribuição previdenciária e
            // contribuições sociais retidas; até 2026 também PIS/COFINS e a descrição das retenções.

            Titulo("TRIBUTAÇÃO FEDERAL (EXCETO CBS)");

            Campo(Xs[1], _y, Col, RotuloAlt, "IRRF", Moeda(_d.V(tf, "vRetIRRF")));
            Campo(Xs[2], _y, Col, RotuloAlt, "Contribuição Previdenciária - Retida", Moeda(_d.V(tf, "vRetCP")));
            Campo(Xs[3], _y, Col, RotuloAlt, "Contribuições Sociais - Retidas", Moeda(_d.V(tf, "vRetCSLL")));
            ProximaLinha();

            // A linha de PIS/COFINS só sai para competências até 2026.
            if (DateOnly.TryParseExact(_d.V(_d.Dps, "dCompet"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dCompet)
                && dCompet.Year <= 2026)
            {
                // This row is drawn only when dCompet parses as yyyy-MM-dd with a year of 2026 or
                // earlier. A missing or malformed date drops the row.
                Campo(Xs[0], _y, Col, RotuloAlt, "PIS - Débito Apuração Própria", Moeda(_d.V(pis, "vPis")));
                Campo(Xs[1], _y, Col, RotuloAlt, "COFINS - Débito Apuração Própria", Moeda(_d.V(pis, "vCofins")));
                Campo(Xs[2], _y, 10.19, RotuloAlt, "Descrição Contrib. Sociais - Retidas", _d.V(pis, "tpRetPisCofins") switch
                {
                    "0" => "PIS/COFINS/CSLL Não Retidos",
                    "1" => "PIS/COFINS Retidos",
                    "2" => "PIS/COFINS Não Retidos",
                    "3" => "PIS/COFINS/CSLL Retidos",
                    "4" => "PIS/COFINS Retidos, CSLL Não Retido",
                    "5" => "PIS Retido, COFINS/CSLL Não Retidos",
                    "6" => "COFINS Retido, PIS/CSLL Não Retidos",
                    "7" => "PIS Não Retido, COFINS/CSLL Retidos",
                    "8" => "PIS/COFINS Não Retidos, CSLL Retido",
                    "9" => "COFINS Não Retido, PIS/CSLL Retidos",
                    var x => x
                });
                ProximaLinha();
            }
        }

        private void BlocoIbsCbs()
        {
            var ibs = _d.IbsNfse; // <IBSCBS> da NFS-e: alíquotas e valores efetivamente apurados
            var dps = _d.IbsDps;  // <IBSCBS> da DPS: código tributário, destinatário, operação

            // --- Tributação IBS/CBS ---

            Titulo("TRIBUTAÇÃO IBS / CBS");

            // CST and cClassTrib are searched anywhere inside the DPS IBSCBS group. The cell is
            // empty only when both are missing.
            var cst = Dados.D(dps, "CST");
            var cClass = Dados.D(dps, "cClassTrib");
            Campo(Xs[1], _y, Col, RotuloAlt, "CST / cClassTrib",
                cst is null && cClass is null ? null : (cst ?? "-") + " / " + (cClass ?? "-"));
            var cLocIncid = Dados.D(ibs, "cLocalidadeIncid");
            var cIndOp = Dados.D(dps, "cIndOp");
            // Joined as indicator / IBGE code / municipality / UF, with each missing part shown as
            // "-". The name prefers xLocalidadeIncid over the table.
            string? localIncid = cIndOp is null && cLocIncid is null ? null
                : (cIndOp ?? "-") + " / " + (cLocIncid ?? "-") + " / "
                  + (Dados.D(ibs, "xLocalidadeIncid") ?? Mun(cLocIncid)?.NomeMunicipio ?? "-") + " / "
                  + (Mun(cLocIncid)?.Uf ?? "-");
            Campo(Xs[2], _y, 10.19, RotuloAlt, "Indicador de Operação / Código IBGE Incidência / Município Incidência / Sigla UF",
                Truncar(localIncid, 56));
            ProximaLinha();

            // Exclusões da base: desconto incondicionado, reembolsos/repasses (vCalcReeRepRes),
            // ISSQN, PIS e COFINS.
            var exclusoes = Soma(_d.V(_d.ValoresDps, "vDescCondIncond", "vDescIncond"),
                Dados.D(ibs, "vCalcReeRepRes"),
                _d.V(_d.Valores, "vISSQN"),
                _d.V(Dados.Filho(_d.TribFed, "piscofins"), "vPis"),
                _d.V(Dados.Filho(_d.TribFed, "piscofins"), "vCofins"));
            // Sem <IBSCBS> na NFS-e o campo fica vazio
            Campo(Xs[0], _y, Col, RotuloAlt, "Exclusões e Reduções da Base de Cálculo", ibs is null ? null : Moeda(exclusoes));
            // The exclusions cell just drawn adds five values and ignores missing ones: a 10.00
            // discount and 5.00 ISSQN give R$ 15,00. With an NFS-e IBSCBS group but none of the
            // values present, it shows R$ 0,00 rather than a dash.
            Campo(Xs[1], _y, Col, RotuloAlt, "Base de Cálculo Após Exclusões e Reduções", Moeda(Dados.D(Dados.Filho(ibs, "valores"), "vBC")));
            // Three reductions are joined in order: UF IBS, municipal IBS, then CBS, e.g. "10,00%
            // / - / 5,00%".
            Campo(Xs[2], _y, Col, RotuloAlt, "Red. Alíquota IBS / Red. Alíquota CBS", Juntar(Percentual(Dados.D(ibs, "pRedAliqUF")), Percentual(Dados.D(ibs, "pRedAliqMun")), Percentual(Dados.D(ibs, "pRedAliqCBS"))));
            Campo(Xs[3], _y, Col, RotuloAlt, "Alíquota - IBS UF / IBS Mun", Juntar(Percentual(Dados.D(ibs, "pIBSUF")), Percentual(Dados.D(ibs, "pIBSMun"))));
            ProximaLinha();

            Campo(Xs[0], _y, Col, RotuloAlt, "Alíq. Efetiva Municipal - IBS", Percentual(Dados.D(ibs, "pAliqEfetMun")));
            Campo(Xs[1], _y, Col, RotuloAlt, "Valor Apurado Municipal - IBS", Moeda(Dados.D(ibs, "vIBSMun")));
            Campo(Xs[2], _y, Col, RotuloAlt, "Alíq. Efetiva Estadual - IBS", Percentual(Dados.D(ibs, "pAliqEfetUF")));
            Campo(Xs[3], _y, Col, RotuloAlt, "Valor Apurado Estadual - IBS", Moeda(Dados.D(ibs, "vIBSUF")));
            ProximaLinha();

            Campo(Xs[0], _y, Col, RotuloAlt, "Valor Total Apurado - IBS", Moeda(Dados.D(ibs, "vIBSTot")));
            Campo(Xs[1], _y, Col, RotuloAlt, "Alíquota - CBS", Percentual(Dados.D(ibs, "pCBS")));
            Campo(Xs[2], _y, Col, RotuloAlt, "Alíquota Efetiva - CBS", Percentual(Dados.D(ibs, "pAliqEfetCBS")));
            // The CBS total prefers totCIBS/gCBS/vCBS and otherwise takes the first vCBS anywhere
            // in the group.
            Campo(Xs[3], _y, Col, RotuloAlt, "Valor Total Apurado - CBS",
                Moeda(Dados.D(Dados.Filho(Dados.Filho(ibs, "totCIBS"), "gCBS"), "vCBS") ?? Dados.D(ibs, "vCBS")));
            ProximaLinha();
        }

        private void BlocoValorTotal()
        {
            // --- Valor total da NFS-e ---
            Titulo("VALOR TOTAL DA NFS-E", IdentAlt);

            // vServPrest é o valor do serviço antes dos descontos (vLiq = serviço − descontos −
            // retenções), lido do grupo valores da DPS (vServPrest/vServ)
            var vServ = _d.V(_d.ValoresDps, "vServPrest", "vServ");
            Campo(Xs[1], _y, Col, IdentAlt, "VALOR DA OPERAÇÃO / SERVIÇO", Moeda(vServ), destaque: true);
            Campo(Xs[2], _y, Col, IdentAlt, "Desconto Incondicionado", Moeda(_d.V(_d.ValoresDps, "vDescCondIncond", "vDescIncond")));
            Campo(Xs[3], _y, Col, IdentAlt, "Desconto Condicionado", Moeda(_d.V(_d.ValoresDps, "vDescCondIncond", "vDescCond")));
            // Rows here step 0.69 cm, enough for the 0.67 cm IdentAlt cells, instead of
            // ProximaLinha's 0.64 cm.
            _y += 0.69;
            Campo(Xs[0], _y, Col, IdentAlt, "Total das Retenções (ISSQN / Federais)", Moeda(_d.V(_d.Valores, "vTotalRet")));
            Campo(Xs[1], _y, Col, IdentAlt, "VALOR LÍQUIDO DA NFS-e", Moeda(_d.V(_d.Valores, "vLiq")), destaque: true);
            var vIbsTot = _d.Dec(Dados.D(_d.IbsNfse, "vIBSTot"));
            var vCbs = _d.Dec(Dados.D(Dados.Filho(Dados.Filho(_d.IbsNfse, "totCIBS"), "gCBS"), "vCBS"));
            // Missing parts count as zero, so 12.00 IBS and no CBS give R$ 12,00. The cell is
            // blank only when both are missing.
            Campo(Xs[2], _y, Col, IdentAlt, "Total do IBS/CBS", vIbsTot is null && vCbs is null ? null : Moeda((vIbsTot ?? 0) + (vCbs ?? 0)));
            // The shading is drawn before the field so the text lands on top of it.
            _g.DrawRectangle(Sombra, Cm(Xs[3]), Cm(_y), Cm(Col), Cm(IdentAlt)); // coluna 4 da última linha, em sombreado
            Campo(Xs[3], _y, Col, IdentAlt, "VALOR LÍQUIDO DA NFS-e + IBS/CBS", Moeda(Dados.D(_d.IbsNfse, "vTotNF")), destaque: true);
            _y += 0.69;
        }

        // --- Informações Complementares ---

        private void BlocoInformacoesComplementares()
        {
            LinhaDivisoria(_y);
            _g.DrawRectangle(Sombra, Cm(Xs[0]), Cm(_y), Cm(Col), Cm(0.39));
            _g.DrawString("INFORMAÇÕES COMPLEMENTARES", TituloBloco, XBrushes.Black,
                new XRect(Cm(Xs[0] + 0.05), Cm(_y + 0.08), Cm(Larg), Cm(X0)), XStringFormats.TopLeft);
            _y += 0.41;
            var serv = _d.Serv;
            var infoCompl = Dados.Filho(serv, "infoCompl");
            var partes = new List<string>();

            void Add(string rotulo, string? v)
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    partes.Add(rotulo + " " + v);
                }
            }

            // Add keeps only non-blank values, so the text lists just the references present,
            // separated by " | ".
            Add("Inf. Cont.:", _d.V(infoCompl, "xInfComp"));
            Add("NFS-e Subst.:", _d.V(_d.Dps, "subst", "chSubstda"));
            Add("Doc. Ref.:", _d.V(infoCompl, "docRef"));
            Add("Cod. Obra:", _d.V(serv, "obra", "cObra"));
            Add("Insc. Imob.:", _d.V(serv, "obra", "inscImobFisc"));
            Add("Cod. Evt.:", _d.V(serv, "atvEvento", "idAtvEvt"));
            Add("Doc. Tec.:", _d.V(infoCompl, "idDocTec"));
            // The order number is read from gItemPed first, and from a direct xPed otherwise.
            Add("Núm. Ped.:", _d.V(infoCompl, "gItemPed", "xPed") ?? _d.V(infoCompl, "xPed"));
            Add("Item Ped.:", _d.V(infoCompl, "gItemPed", "xItemPed"));
            Add("Inf. A. T. Mun.:", _d.V(_d.Inf, "xOutInf"));
            if (_previa)
            {
                // The preview notice is inserted first, so truncation at 1997 characters cuts
                // trailing references rather than the notice.
                partes.Insert(0, "PRÉ-VISUALIZAÇÃO SEM VALOR FISCAL gerada pelo Emissor NFS-e antes da transmissão. " +
                                 "Número, chave de acesso e valores de tributos são definidos pelo governo na emissão e podem diferir desta prévia.");
            }

            var complementar = Truncar(string.Join(" | ", partes), 1_997);

            // "Totais Aproximados dos Tributos": valores (vTotTrib), percentuais (pTotTrib),
            // total no Simples Nacional (pTotTribSN) ou não informados.
            var totais = $"Totais Aproximados dos Tributos cfe. Lei nº 12.741/2012: {TotaisTributos()}";
            // The tax-totals line is always printed, after a newline when complementary text
            // exists.
            var textoInformacoes = (string.IsNullOrEmpty(complementar) ? "" : complementar + "\n") + totais;
            // The box runs from _y down to 27.95 cm, just above the stub's cut line at 28.02 cm.
            // It keeps at least 0.4 cm even when the body has pushed _y past that limit.
            var altInfo = 27.95 - _y;
            _tf.DrawString(textoInformacoes, Conteudo, XBrushes.Black,
                new XRect(Cm(Xs[0] + 0.05), Cm(_y + 0.05), Cm(Larg - 0.1), Cm(Math.Max(altInfo, 0.4))), XStringFormats.TopLeft);
        }

        private string TotaisTributos()
        {
            // Only one form is printed, in priority order: amounts, then percentages, then the
            // Simples Nacional total, then a not-informed notice.
            var tt = Dados.Filho(_d.Trib, "totTrib");
            var vTot = Dados.Filho(tt, "vTotTrib");
            if (vTot is not null)
            {
                return $"Federais: {Moeda(_d.V(vTot, "vTotTribFed"))} ; Estaduais: {Moeda(_d.V(vTot, "vTotTribEst"))} ; " +
                       $"Municipais: {Moeda(_d.V(vTot, "vTotTribMun"))}";
            }

            var pTot = Dados.Filho(tt, "pTotTrib");
            if (pTot is not null)
            {
                return $"Federais: {Percentual(_d.V(pTot, "pTotTribFed"))} ; Estaduais: {Percentual(_d.V(pTot, "pTotTribEst"))} ; " +
                       $"Municipais: {Percentual(_d.V(pTot, "pTotTribMun"))}";
            }

            var sn = _d.V(tt, "pTotTribSN");
            if (sn is not null)
            {
                return "Simples Nacional (total): " + Percentual(sn);
            }

            return "Não informados (indTotTrib = 0, Decreto nº 8.264/2014)";
        }

        private void BlocoCanhoto()
        {
            // Linha de recorte + campos de protocolo
            var tracejado = new XPen(XColors.Black, 0.5) { DashStyle = XDashStyle.Dash };
            // Stub coordinates are absolute, so the stub stays at the page foot however far the
            // body reached.
            _g.DrawLine(tracejado, Cm(X0), Cm(28.02), Cm(20.7), Cm(28.02));
            _g.DrawRectangle(Linha, Cm(Xs[0]), Cm(28.1), Cm(Larg), Cm(0.67));
            _g.DrawLine(Linha, Cm(Xs[1]), Cm(28.1), Cm(Xs[1]), Cm(28.77));
            _g.DrawLine(Linha, Cm(Xs[2]), Cm(28.1), Cm(Xs[2]), Cm(28.77));
            Campo(Xs[0], 28.1, Col, IdentAlt, "DATA CIENTIFICAÇÃO", "", identificacao: true, semTraco: true);
            Campo(Xs[1], 28.1, Col, IdentAlt, "IDENTIFICAÇÃO E ASSINATURA", "", identificacao: true, semTraco: true);
            // In a preview the key field shows the notice. Otherwise the number and key are joined
            // with " / ".
            Campo(Xs[2], 28.1, 10.19, IdentAlt, "Nº NFS-E / CHAVE NFS-E",
                _previa ? "PRÉ-VISUALIZAÇÃO - SEM VALOR FISCAL" : _d.V(_d.Inf, "nNFSe") + " / " + IdNfse(), identificacao: true);
        }
    }
}
