using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using OpenAC.Net.NFSe.Nacional.Common.Model;
using OpenAC.Net.NFSe.Nacional.Common.Types;

namespace EmissorNFSe.FiscalEngine.OpenAc;

/// <summary>
/// Traduz agregados do domínio na <see cref="Dps"/> do OpenAC: prestador,
/// tomador, serviço, valores e tributos municipais, federais e do IBS/CBS.
/// </summary>
internal static class DpsMapper
{
    /// <summary>
    /// Monta a DPS do pedido.
    /// </summary>
    public static Dps Montar(
        Empresa empresa,
        AmbienteFiscal ambiente,
        DpsParaEmissao pedido,
        string versaoAplicacao)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        ArgumentNullException.ThrowIfNull(pedido);

        var regra = RegraTributaria.FromJson(pedido.Servico.RegraTributariaJson);
        var documento = empresa.DocumentoFederal;

        // All later amounts start from this rounded value. Example: 10.005 becomes 10.01.
        var valorServico = decimal.Round(
            pedido.ValorServico,
            2,
            MidpointRounding.AwayFromZero);

        var prestador = new PrestadorDps
        {
            InscricaoMunicipal = Vazio(empresa.InscricaoMunicipal),
            Telefone = Vazio(SoDigitos(empresa.Telefone)),
            Email = Vazio(empresa.Email),
            Regime = new RegimeTributario
            {
                OptanteSimplesNacional = ConversoresOpenAc.Optante(empresa.OpcaoSimplesNacional),
                RegimeApuracao = empresa.OpcaoSimplesNacional == OpcaoSimplesNacional.MeEpp
                    ? ConversoresOpenAc.Apuracao(empresa.RegimeApuracaoSimples ??
                                                 RegimeApuracaoSimples.Apuracao)
                    : null,
                RegimeEspecial = ConversoresOpenAc.Especial(empresa.RegimeEspecial)
            }
        };

        // The document goes into exactly one of CNPJ or CPF, chosen by IsCnpj.
        if (documento.IsCnpj)
        {
            prestador.CNPJ = documento.Valor;
        }
        else
        {
            prestador.CPF = documento.Valor;
        }

        // A alíquota do ISSQN só vai para o não optante, quando há retenção
        // ou quando o ISSQN é apurado fora do Simples Nacional.
        var emiteApuracaoIss = empresa.OpcaoSimplesNacional == OpcaoSimplesNacional.NaoOptante ||
                               regra.IssRetido ||
                               empresa.RegimeApuracaoSimples ==
                               RegimeApuracaoSimples.Fixo ||
                               empresa.RegimeApuracaoSimples ==
                               RegimeApuracaoSimples.Sublimite;

        var municipal = new TributoMunicipal
        {
            ISSQN = ConversoresOpenAc.Tributacao(regra.TributacaoIssqn),
            TipoRetencaoISSQN = ConversoresOpenAc.RetencaoIss(regra.TipoRetencaoIssqn),
            Aliquota = emiteApuracaoIss ? regra.AliquotaIss : null
        };

        TributoFederal? federal = null;
        // Without a PIS/COFINS CST and without any retention percentage, no federal block is sent.
        if (regra.PisCofinsCst is not null ||
            regra.PercentualRetencaoIrrf is not null ||
            regra.PercentualRetencaoCp is not null ||
            regra.PercentualRetencaoCsll is not null)
        {
            federal = new TributoFederal
            {
                ValorIRRF = Aplicar(valorServico, regra.PercentualRetencaoIrrf),
                ValorCP = Aplicar(valorServico, regra.PercentualRetencaoCp),
                ValorCSLL = Aplicar(valorServico, regra.PercentualRetencaoCsll)
            };

            // Pis/Cofins só é declarado quando o CST é reconhecido pela biblioteca.
            if (regra.PisCofinsCst is { } cstBruto &&
                ConversoresOpenAc.DeCodigoLayout<TipoCST>(cstBruto.PadLeft(2, '0')) is { } cst)
            {
                // The base is the rounded service value minus the unconditional discount. Example:
                // 1000.00 − 100.00 = 900.00.
                var baseCalculo = valorServico - pedido.ValorDescontoIncondicionado;
                federal.PisCofins = new PisCofins
                {
                    Cst = cst,
                    AliquotaPis = regra.AliquotaPis,
                    AliquotaCofins = regra.AliquotaCofins,
                    ValorPis = Aplicar(baseCalculo, regra.AliquotaPis),
                    ValorCofins = Aplicar(baseCalculo, regra.AliquotaCofins),
                    // A base só é informada quando há alguma alíquota de Pis/Cofins
                    ValorBcCofins = regra.AliquotaPis is not null || regra.AliquotaCofins is not null
                        ? baseCalculo
                        : null,
                    TipoRetencao = regra.TipoRetencaoPisCofins is { } retencao
                        ? ConversoresOpenAc.RetencaoPisCofins(retencao)
                        : null
                };
            }
        }

        // No Simples com percentual informado, o total vai como percentual do
        // Simples; nos demais casos, como indicador.
        var totalTributos = empresa.OpcaoSimplesNacional == OpcaoSimplesNacional.MeEpp &&
                            regra.PercentualTotalTributosSimples is { } percentualSimples
            ? new TotalTributos { PercetualSimples = percentualSimples }
            : new TotalTributos { IndicadorTotal = 0 };

        // The stamp is computed before InfDps because DataCompetencia derives the declared
        // competence date from it.
        var agora = HoraEmissao(pedido.DataHoraEmissaoUtc, pedido.Competencia);

        var informacoes = new InfDps
        {
            TipoAmbiente = ConversoresOpenAc.Ambiente(ambiente),
            DhEmissao = agora,
            VersaoAplicacao = versaoAplicacao,
            Serie = pedido.Serie,
            NumeroDps = pedido.NumeroDps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Competencia = DataCompetencia(pedido.Competencia, agora).ToDateTime(TimeOnly.MinValue),
            TipoEmitente = EmitenteDps.Prestador,
            LocalidadeEmitente = empresa.CodigoMunicipioEmissor,
            Prestador = prestador,
            Tomador = MontarTomador(pedido.Tomador),
            Servico = new ServicoNFSe
            {
                Localidade = new LocalidadeNFSe
                {
                    CodMunicipioPrestacao = pedido.Servico.CodigoLocalPrestacao ??
                                            empresa.CodigoMunicipioEmissor
                },
                Informacoes = new InformacoesServico
                {
                    CodTributacaoNacional = pedido.Servico.CodigoTributacaoNacional,
                    CodTributacaoMunicipio = Vazio(pedido.Servico.CodigoTributacaoMunicipal),
                    CodNBS = Vazio(pedido.Servico.CodigoNbs),
                    Descricao = pedido.Discriminacao
                },
                InformacoesComplementares = string.IsNullOrWhiteSpace(pedido.InformacoesComplementares)
                    ? null
                    : new InformacoesComplementares
                    {
                        Informacoes = pedido.InformacoesComplementares
                    }
            },
            Valores = new ValoresDps
            {
                ValoresServico = new ValoresServico
                {
                    Valor = valorServico
                },
                ValoresDesconto = pedido.ValorDescontoIncondicionado <= 0
                    ? null
                    : new ValoresDesconto
                    {
                        ValorIncodicional = pedido.ValorDescontoIncondicionado
                    },
                Tributos = new TributosNFSe
                {
                    Municipal = municipal,
                    Federal = federal,
                    Total = totalTributos
                }
            },
            // Bloco do IBS e da CBS: declara CST e classificação tributária
            // quando a regra os informa.
            IBSCBS = MontarIbsCbs(regra.IbsCbs)
        };

        // Every substitution is declared with the same reason code and text.
        if (pedido.ChaveSubstituida is { } chaveSubstituida)
        {
            informacoes.Substituida = new DpsSubstituida
            {
                ChaveSubstituida = chaveSubstituida,
                CodigoMotivo = MotivoSubstituicao.ErroEmissao,
                Motivo = "Substituição de NFS-e emitida com incorreção"
            };
        }

        var dps = new Dps
        {
            Versao = VersaoNFSe.Versao100,
            Informacoes = informacoes
        };

        dps.GerarId();

        return dps;
    }

    /// <summary>
    /// Resolve a data de competência que a DPS vai declarar a partir do mês
    /// de competência do pedido e da data de emissão.
    ///
    /// <para>No mês da emissão, vale a própria data de emissão; em mês
    /// anterior, o último dia daquele mês; em mês posterior, o primeiro dia
    /// dele.</para>
    /// </summary>
    internal static DateOnly DataCompetencia(DateOnly competencia, DateTimeOffset dhEmi)
    {
        // DateTime is the wall-clock time in the offset of dhEmi, which is Brasília time from
        // HoraEmissao. So the day compared here is the Brasília day, not the UTC day.
        var emissao = DateOnly.FromDateTime(dhEmi.DateTime);
        var mes = new DateOnly(competencia.Year, competencia.Month, 1);

        if (mes.Year == emissao.Year && mes.Month == emissao.Month)
        {
            // O mês do pedido é o da emissão: a competência não pode passar
            // da data de emissão.
            return emissao;
        }

        // A month before the issue month returns its last day. AddMonths(1).AddDays(-1) handles
        // each month's length, for example day 28 or 29 for February.
        if (mes < new DateOnly(emissao.Year, emissao.Month, 1))
        {
            // Mês retroativo: o último dia dele já passou.
            return mes.AddMonths(1).AddDays(-1);
        }

        // Mês futuro: o primeiro dia do mês do pedido.
        return mes;
    }

    // Quanto o carimbo de emissão da DPS recua em relação ao instante da requisição.
    public static readonly TimeSpan MargemDhEmi = TimeSpan.FromMinutes(2);

    // Horário de Brasília é a referência do carimbo da DPS. Sem o fuso
    // "E. South America Standard Time" no sistema, vale um UTC-3 fixo.
    private static readonly TimeZoneInfo Brasilia = ObterFusoBrasilia();

    private static TimeZoneInfo ObterFusoBrasilia()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "BRT", "BRT");
        }
    }

    /// <summary>
    /// Carimbo da DPS: o instante da emissão no horário de Brasília, recuado
    /// pela <see cref="MargemDhEmi"/> e truncado nos segundos.
    ///
    /// <para>Se o recuo levaria o carimbo para antes do início do mês de
    /// competência enquanto o instante da emissão já está nele, o carimbo
    /// fica no início do mês de competência.</para>
    /// </summary>
    internal static DateTimeOffset HoraEmissao(DateTime agoraUtc, DateOnly competencia)
    {
        // SpecifyKind makes the constructor read agoraUtc as UTC. A Local or Unspecified kind
        // would instead take the server's local offset before the conversion.
        var agora = TimeZoneInfo.ConvertTime(
            new DateTimeOffset(DateTime.SpecifyKind(agoraUtc, DateTimeKind.Utc)),
            Brasilia);
        // Example: an issue at 10:00:45.300 in Brasília time gives a stamp of 09:58:45.
        var carimbo = agora - MargemDhEmi;

        var inicioDaCompetencia = new DateTimeOffset(
            competencia.Year, competencia.Month, 1, 0, 0, 0, agora.Offset);

        // At 00:01 on the first day of the competence month, the two-minute step back would land
        // in the previous month, so the stamp is held at 00:00 of the first day. For a past
        // competence month the stamp is already later; for a future one agora is earlier, so
        // neither case is held.
        return carimbo < inicioDaCompetencia && agora >= inicioDaCompetencia
            ? inicioDaCompetencia
            : new DateTimeOffset(
                carimbo.Year, carimbo.Month, carimbo.Day,
                carimbo.Hour, carimbo.Minute, carimbo.Second, carimbo.Offset);
    }

    private static InfoPessoaNFSe? MontarTomador(Domain.Entities.Tomador? tomador)
    {
        if (tomador is null)
        {
            return null;
        }

        var pessoa = new InfoPessoaNFSe
        {
            Nome = tomador.Nome,
            InscricaoMunicipal = Vazio(tomador.InscricaoMunicipal),
            Telefone = Vazio(SoDigitos(tomador.Telefone)),
            Email = Vazio(tomador.Email)
        };

        // Any other identification type leaves all three document fields empty.
        switch (tomador.TipoIdentificacao)
        {
            case TipoIdentificacaoPessoa.Cnpj:
                pessoa.CNPJ = tomador.Documento;
                break;
            case TipoIdentificacaoPessoa.Cpf:
                pessoa.CPF = tomador.Documento;
                break;
            case TipoIdentificacaoPessoa.Estrangeiro:
                pessoa.Nif = tomador.Documento;
                break;
        }

        var endereco = tomador.Endereco;
        // The address is sent only with a 7-character IBGE code and a non-blank street; otherwise
        // it is omitted entirely. Missing number, district and postal code get fixed defaults.
        if (endereco is not null &&
            endereco.CodigoMunicipioIbge is { Length: 7 } &&
            !string.IsNullOrWhiteSpace(endereco.Logradouro))
        {
            pessoa.Endereco = new EnderecoNFSe
            {
                Municipio = new MunicipioNacional
                {
                    CodMunicipio = endereco.CodigoMunicipioIbge,
                    CEP = endereco.Cep ?? string.Empty
                },
                Logradouro = endereco.Logradouro,
                Numero = endereco.Numero ?? "S/N",
                Complemento = Vazio(endereco.Complemento),
                Bairro = endereco.Bairro ?? "-"
            };
        }

        return pessoa;
    }

    private static RTCInfoIBSCBS? MontarIbsCbs(RegraIbsCbs? r)
    {
        // CST, classification and operation indicator are all required. If any is missing, the
        // whole IBS/CBS block is left out.
        if (r?.Cst is not { } cst || r.ClassificacaoTributaria is not { } classTrib ||
            r.CodigoIndicadorOperacao is not { } codOperacao)
        {
            return null;
        }

        return new RTCInfoIBSCBS
        {
            FinalidadeNFSe = RTCFinNFSe.Normal,
            IndicadorUsoFinal = r.IndicadorFinal == 1 ? RTCIndFinal.Consumo : RTCIndFinal.NaoConsumo,
            CodigoIndicadorOperacao = codOperacao,
            IndicadorDestinatario = RTCIndDest.PrestadorTomador,
            Valores = new RTCInfoValoresIBSCBS
            {
                Tributos = new RTCInfoTributosIBSCBS
                {
                    GrupoIBSCBS = new RTCInfoTributosSitClas
                    {
                        CodigoSituacaoTributaria = cst,
                        CodigoClassificacaoTributaria = classTrib
                    }
                }
            }
        };
    }

    /// <summary>
    /// A null, zero or negative percentage yields null, which leaves the field out. Example: 333.33
    /// × 0.65 / 100 = 2.166645, which rounds to 2.17.
    /// </summary>
    private static decimal? Aplicar(decimal baseCalculo, decimal? percentual) =>
        percentual is > 0m
            ? decimal.Round(baseCalculo * percentual.Value / 100m, 2, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>
    /// Blank input becomes null so the optional element is omitted; any other value is trimmed.
    /// </summary>
    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Only ASCII digits are kept, so "(12) 345-6" becomes "123456". Input with no digits gives an
    /// empty string, which Vazio turns into null.
    /// </summary>
    private static string? SoDigitos(string? s) =>
        s is null ? null : new string(s.Where(char.IsAsciiDigit).ToArray());
}
