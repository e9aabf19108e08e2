/*
 * Maps values between the emitter's internal domain and the OpenAC.Net NFSe Nacional library, in
 * both directions, with no shared state, so every method is a standalone pure function.
 * DeCodigoLayout finds a library enum member by reading, through reflection, the official layout
 * code stored in an attribute on each member. The other methods are switch expressions, and each
 * handles unmapped input in its own way. Optante, Apuracao, Tributacao, RetencaoIss and
 * RetencaoPisCofins throw ArgumentOutOfRangeException, and Especial throws NotSupportedException.
 * Processo and Evento return null, and the Para* text converters fall back to their "other"
 * member. RetencaoPisCofins casts any 0–9 code directly, so it relies on the library enum's
 * numeric values matching those codes.
 */
using System.Reflection;

namespace EmissorNFSe.FiscalEngine.OpenAc;

/// <summary>
/// Conversões do domínio interno para tipos da OpenAC.Net.NFSe.Nacional.
/// </summary>
internal static class ConversoresOpenAc
{
    /// <summary>
    /// Localiza o enumerador da biblioteca que corresponde a um código fiscal oficial do layout.
    /// </summary>
    public static TEnum? DeCodigoLayout<TEnum>(string codigo)
        where TEnum : struct, Enum
    {
        // Public static fields of an enum type are exactly its named members, so this loop visits
        // every member of TEnum. It skips the compiler-generated instance field that holds the
        // underlying value. The method returns on the first field whose code matches. If two
        // members carried the same code, the result would depend on the order GetFields returns
        // them in, which reflection does not guarantee.
        foreach (var campo in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // GetCustomAttributesData reads attribute metadata without constructing attribute
            // instances, so the attribute type never has to be referenced at compile time. The
            // match is by type name: any attribute whose type name starts with "DFeEnum" (ordinal,
            // case-sensitive) is accepted. Only the first such attribute on a field is considered,
            // even if the field has several.
            var atributo = campo.GetCustomAttributesData()
                .FirstOrDefault(a => a.AttributeType.Name.StartsWith("DFeEnum", StringComparison.Ordinal));

            // Members with no matching attribute, or whose attribute was applied through a
            // parameterless constructor, cannot carry a layout code. They are skipped silently
            // instead of causing an error, so an enum with no annotated members simply ends with
            // null.
            if (atributo is null || atributo.ConstructorArguments.Count == 0)
                continue;

            // Only the first constructor argument is treated as the layout code. If that argument
            // is not a string, for example a number, the "as" cast gives null, and that member
            // cannot match any non-null code passed in.
            var valor = atributo.ConstructorArguments[0].Value as string;
            // The comparison is exact and ordinal, with no trimming or zero padding. For example,
            // if a member is annotated with "1", calling with "01" does not match it and moves on
            // to the next member. GetValue(null) on a static enum field returns the boxed member,
            // which is unboxed back to TEnum here.
            if (string.Equals(valor, codigo, StringComparison.Ordinal))
                return (TEnum)campo.GetValue(null)!;
        }

        // Reached when no member's code equals the argument, including when TEnum has no annotated
        // members. Unlike most converters below, this method leaves the decision about an unknown
        // code to the caller instead of throwing.
        return null;
    }

    /// <summary>
    /// Converte o ambiente do emissor para o ambiente da biblioteca.
    /// </summary>
    public static OpenAC.Net.DFe.Core.Common.DFeTipoAmbiente Ambiente(Domain.Enums.AmbienteFiscal ambiente)
        => ambiente == Domain.Enums.AmbienteFiscal.Producao
            ? OpenAC.Net.DFe.Core.Common.DFeTipoAmbiente.Producao
            : OpenAC.Net.DFe.Core.Common.DFeTipoAmbiente.Homologacao;

    /// <summary>
    /// Converte a opção de simples nacional para o enum público da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.OptanteSimplesNacional Optante(Domain.Enums.OpcaoSimplesNacional opcao)
        => opcao switch
        {
            Domain.Enums.OpcaoSimplesNacional.NaoOptante => OpenAC.Net.NFSe.Nacional.Common.Types.OptanteSimplesNacional.NaoOptante,
            Domain.Enums.OpcaoSimplesNacional.MeEpp => OpenAC.Net.NFSe.Nacional.Common.Types.OptanteSimplesNacional.MicroempresaEpp,
            Domain.Enums.OpcaoSimplesNacional.Mei => OpenAC.Net.NFSe.Nacional.Common.Types.OptanteSimplesNacional.MicroempreendedorIndividual,
            _ => throw new ArgumentOutOfRangeException(nameof(opcao), opcao, null)
        };

    /// <summary>
    /// Converte o regime de apuração interno para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.RegimeApuracao? Apuracao(Domain.Enums.RegimeApuracaoSimples? regime)
        => regime switch
        {
            null => null,
            Domain.Enums.RegimeApuracaoSimples.Apuracao => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeApuracao.Municipio,
            Domain.Enums.RegimeApuracaoSimples.Fixo => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeApuracao.Fixo,
            Domain.Enums.RegimeApuracaoSimples.Sublimite => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeApuracao.Sublimite,
            _ => throw new ArgumentOutOfRangeException(nameof(regime), regime, null)
        };

    /// <summary>
    /// Converte o regime especial interno para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial Especial(Domain.Enums.RegimeEspecialTributacao regime)
        => regime switch
        {
            Domain.Enums.RegimeEspecialTributacao.Nenhum => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.Nenhum,
            Domain.Enums.RegimeEspecialTributacao.Cooperativa => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.Cooperativa,
            Domain.Enums.RegimeEspecialTributacao.AutonomaLiberalProfissional => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.AutonomaLiberalProfissional,
            Domain.Enums.RegimeEspecialTributacao.SociedadeProfissional => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.SociedadeProfissional,
            Domain.Enums.RegimeEspecialTributacao.MicroempresaEmpresaPublica => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.MicroempresaEmpresaPublica,
            Domain.Enums.RegimeEspecialTributacao.LucroReal => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.LucroReal,
            Domain.Enums.RegimeEspecialTributacao.LucroPresumido => OpenAC.Net.NFSe.Nacional.Common.Types.RegimeEspecial.LucroPresumido,
            _ => throw new NotSupportedException($"Regime especial {regime} não é suportado pela biblioteca fiscal.")
        };

    /// <summary>
    /// Converte o codigo de tributação ISSQN para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.TributoISSQN Tributacao(int codigo)
        => codigo switch
        {
            1 => OpenAC.Net.NFSe.Nacional.Common.Types.TributoISSQN.OperacaoTributavel,
            2 => OpenAC.Net.NFSe.Nacional.Common.Types.TributoISSQN.ImunidadeNaoIncidenciaSuspensao,
            3 => OpenAC.Net.NFSe.Nacional.Common.Types.TributoISSQN.ExportacaoServico,
            4 => OpenAC.Net.NFSe.Nacional.Common.Types.TributoISSQN.NaoIncidenciaNoMunicipio,
            _ => throw new ArgumentOutOfRangeException(nameof(codigo), codigo, "tribISSQN inválido.")
        };

    /// <summary>
    /// Converte o codigo de retenção ISS para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoISSQN RetencaoIss(int codigo)
        => codigo switch
        {
            1 => OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoISSQN.NaoRetido,
            2 => OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoISSQN.RetidoPeloTomador,
            3 => OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoISSQN.RetidoPeloIntermediario,
            _ => throw new ArgumentOutOfRangeException(nameof(codigo), codigo, "tpRetISSQN inválido.")
        };

    /// <summary>
    /// Converte o codigo de retenção PIS/COFINS/CSLL para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoPisCofinsCsll RetencaoPisCofins(int codigo)
        => codigo is >= 0 and <= 9
            ? (OpenAC.Net.NFSe.Nacional.Common.Types.TipoRetencaoPisCofinsCsll)codigo
            : throw new ArgumentOutOfRangeException(nameof(codigo), codigo, "tpRetPisCofins inválido.");

    /// <summary>
    /// Converte o enum de processo de emissão da biblioteca para o domínio interno.
    /// </summary>
    public static Domain.Enums.ProcessoEmissao? Processo(OpenAC.Net.NFSe.Nacional.Common.Types.ProcessoEmissao processo)
        => processo switch
        {
            OpenAC.Net.NFSe.Nacional.Common.Types.ProcessoEmissao.ViaSitePrefeitura => Domain.Enums.ProcessoEmissao.ViaSitePrefeitura,
            OpenAC.Net.NFSe.Nacional.Common.Types.ProcessoEmissao.ViaAplicativo => Domain.Enums.ProcessoEmissao.ViaAplicativo,
            OpenAC.Net.NFSe.Nacional.Common.Types.ProcessoEmissao.ViaContribuinte => Domain.Enums.ProcessoEmissao.ViaContribuinte,
            _ => null
        };

    /// <summary>
    /// Converte o tipo de evento da biblioteca para o domínio interno.
    /// </summary>
    public static Domain.Enums.TipoEventoFiscal? Evento(OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento? tipo)
        => tipo switch
        {
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.Cancelamento => Domain.Enums.TipoEventoFiscal.Cancelamento,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.SolicitacaoCancelamentoAnaliseFiscal => Domain.Enums.TipoEventoFiscal.SolicitacaoAnaliseCancelamento,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.CancelamentoPorSubstituicao => Domain.Enums.TipoEventoFiscal.CancelamentoPorSubstituicao,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.CancelamentoDeferidoAnaliseFiscal => Domain.Enums.TipoEventoFiscal.CancelamentoDeferido,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.CancelamentoIndeferidoAnaliseFiscal => Domain.Enums.TipoEventoFiscal.CancelamentoIndeferido,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.ConfirmacaoPrestador => Domain.Enums.TipoEventoFiscal.ConfirmacaoPrestador,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.RejeicaoPrestador => Domain.Enums.TipoEventoFiscal.RejeicaoPrestador,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.ConfirmacaoTomador => Domain.Enums.TipoEventoFiscal.ConfirmacaoTomador,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.RejeicaoTomador => Domain.Enums.TipoEventoFiscal.RejeicaoTomador,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.ConfirmacaoIntermediario => Domain.Enums.TipoEventoFiscal.ConfirmacaoIntermediario,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.RejeicaoIntermediario => Domain.Enums.TipoEventoFiscal.RejeicaoIntermediario,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.ConfirmacaoTacita => Domain.Enums.TipoEventoFiscal.ConfirmacaoTacita,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.AnulacaoRejeicao => Domain.Enums.TipoEventoFiscal.AnulacaoRejeicao,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.CancelamentoPorOficio => Domain.Enums.TipoEventoFiscal.CancelamentoOficio,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.BloqueioPorOficio => Domain.Enums.TipoEventoFiscal.BloqueioOficio,
            OpenAC.Net.NFSe.Nacional.Common.Types.TipoEvento.DesbloqueioPorOficio => Domain.Enums.TipoEventoFiscal.DesbloqueioOficio,
            _ => null
        };

    /// <summary>
    /// Converte o texto do código de cancelamento para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.MotivoCancelamento ParaMotivoCancelamento(string codigo)
        => codigo switch
        {
            "1" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoCancelamento.ErroEmissao,
            "2" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoCancelamento.ServicoNaoPrestado,
            _ => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoCancelamento.Outros
        };

    /// <summary>
    /// Converte o texto do código de substituição para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao ParaMotivoSubstituicao(string codigo)
        => codigo switch
        {
            "01" or "1" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.DesenquadramentoSimplesNacional,
            "02" or "2" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.ReenquadramentoSimplesNacional,
            "03" or "3" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.InclusaoIBSCBS,
            "04" or "4" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.ExclusaoIBSCBS,
            "05" or "5" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.AjusteIBSCBS,
            _ => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaSubstituicao.OutroMotivo
        };

    /// <summary>
    /// Converte o texto do código de justificativa de análise para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaAnalise ParaMotivoAnalise(string codigo)
        => codigo switch
        {
            "1" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaAnalise.TributacaoIncorreta,
            "2" => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaAnalise.CorrecaoAliquota,
            _ => OpenAC.Net.NFSe.Nacional.Common.Types.JustificativaAnalise.OutraJustificativa
        };

    /// <summary>
    /// Converte o texto do código de rejeição para o enum da OpenAC.
    /// </summary>
    public static OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao ParaMotivoRejeicao(string codigo)
        => codigo switch
        {
            "1" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.Duplicidade,
            "2" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.JaEmitidaPeloTomador,
            "3" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.NaoOcorrenciaFatoGerador,
            "4" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.ErroResponsabilidadeTributaria,
            "5" => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.ErroValorServico,
            _ => OpenAC.Net.NFSe.Nacional.Common.Types.MotivoRejeicao.Outros
        };
}
