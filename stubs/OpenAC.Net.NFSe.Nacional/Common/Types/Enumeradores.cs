// Substitui os enumeradores da biblioteca OpenAC.Net.NFSe.Nacional. Cada membro leva no atributo DFeEnum o
// código que o leiaute nacional (1.01) grava no XML; o motor fiscal acha membros por esse código.
using OpenAC.Net.DFe.Core.Common;

namespace OpenAC.Net.NFSe.Nacional.Common.Types;

/// <summary>
/// Versão do leiaute. Este cliente só gera o leiaute 1.01; os três nomes que o motor fiscal usa
/// designam essa mesma versão.
/// </summary>
public enum VersaoNFSe
{
    [DFeEnum("1.01")] ve101 = 101,
    [DFeEnum("1.01")] Versao100 = ve101,
    [DFeEnum("1.01")] V100 = ve101,
}

/// <summary>opSimpNac.</summary>
public enum OptanteSimplesNacional
{
    [DFeEnum("1")] NaoOptante = 1,
    [DFeEnum("2")] MicroempreendedorIndividual = 2,
    [DFeEnum("3")] MicroempresaEpp = 3,
}

/// <summary>regApTribSN.</summary>
public enum RegimeApuracao
{
    [DFeEnum("1")] Municipio = 1,
    [DFeEnum("2")] Fixo = 2,
    [DFeEnum("3")] Sublimite = 3,
}

/// <summary>regEspTrib. Lucro real e presumido não têm código próprio no leiaute: vão como 9 (outros).</summary>
public enum RegimeEspecial
{
    [DFeEnum("0")] Nenhum = 0,
    [DFeEnum("1")] Cooperativa = 1,
    [DFeEnum("3")] MicroempresaEmpresaPublica = 3,
    [DFeEnum("5")] AutonomaLiberalProfissional = 5,
    [DFeEnum("6")] SociedadeProfissional = 6,
    [DFeEnum("9")] LucroReal = 9,
    [DFeEnum("9")] LucroPresumido = 10,
}

/// <summary>tribISSQN.</summary>
public enum TributoISSQN
{
    [DFeEnum("1")] OperacaoTributavel = 1,
    [DFeEnum("2")] ImunidadeNaoIncidenciaSuspensao = 2,
    [DFeEnum("3")] ExportacaoServico = 3,
    [DFeEnum("4")] NaoIncidenciaNoMunicipio = 4,
}

/// <summary>tpRetISSQN.</summary>
public enum TipoRetencaoISSQN
{
    [DFeEnum("1")] NaoRetido = 1,
    [DFeEnum("2")] RetidoPeloTomador = 2,
    [DFeEnum("3")] RetidoPeloIntermediario = 3,
}

/// <summary>tpRetPisCofins: o valor numérico de cada membro é o código do leiaute (0 a 9).</summary>
public enum TipoRetencaoPisCofinsCsll
{
    [DFeEnum("0")] Retencao0 = 0,
    [DFeEnum("1")] Retencao1 = 1,
    [DFeEnum("2")] Retencao2 = 2,
    [DFeEnum("3")] Retencao3 = 3,
    [DFeEnum("4")] Retencao4 = 4,
    [DFeEnum("5")] Retencao5 = 5,
    [DFeEnum("6")] Retencao6 = 6,
    [DFeEnum("7")] Retencao7 = 7,
    [DFeEnum("8")] Retencao8 = 8,
    [DFeEnum("9")] Retencao9 = 9,
}

/// <summary>procEmi.</summary>
public enum ProcessoEmissao
{
    [DFeEnum("1")] ViaContribuinte = 1,
    [DFeEnum("2")] ViaSitePrefeitura = 2,
    [DFeEnum("3")] ViaAplicativo = 3,
}

/// <summary>Tipo do evento: o código de 6 dígitos (tpEvento, grupo eNNNNNN).</summary>
public enum TipoEvento
{
    [DFeEnum("101101")] Cancelamento = 101101,
    [DFeEnum("101103")] SolicitacaoCancelamentoAnaliseFiscal = 101103,
    [DFeEnum("105102")] CancelamentoPorSubstituicao = 105102,
    [DFeEnum("105104")] CancelamentoDeferidoAnaliseFiscal = 105104,
    [DFeEnum("105105")] CancelamentoIndeferidoAnaliseFiscal = 105105,
    [DFeEnum("202201")] ConfirmacaoPrestador = 202201,
    [DFeEnum("202205")] RejeicaoPrestador = 202205,
    [DFeEnum("203202")] ConfirmacaoTomador = 203202,
    [DFeEnum("203206")] RejeicaoTomador = 203206,
    [DFeEnum("204203")] ConfirmacaoIntermediario = 204203,
    [DFeEnum("204207")] RejeicaoIntermediario = 204207,
    [DFeEnum("205204")] ConfirmacaoTacita = 205204,
    [DFeEnum("205208")] AnulacaoRejeicao = 205208,
    [DFeEnum("305101")] CancelamentoPorOficio = 305101,
    [DFeEnum("305102")] BloqueioPorOficio = 305102,
    [DFeEnum("305103")] DesbloqueioPorOficio = 305103,
}

/// <summary>cMotivo do cancelamento (e101101).</summary>
public enum MotivoCancelamento
{
    [DFeEnum("1")] ErroEmissao = 1,
    [DFeEnum("2")] ServicoNaoPrestado = 2,
    [DFeEnum("9")] Outros = 9,
}

/// <summary>cMotivo do cancelamento por substituição (e105102).</summary>
public enum JustificativaSubstituicao
{
    [DFeEnum("01")] DesenquadramentoSimplesNacional = 1,
    [DFeEnum("02")] ReenquadramentoSimplesNacional = 2,
    [DFeEnum("03")] InclusaoIBSCBS = 3,
    [DFeEnum("04")] ExclusaoIBSCBS = 4,
    [DFeEnum("05")] AjusteIBSCBS = 5,
    [DFeEnum("99")] OutroMotivo = 99,
}

/// <summary>cMotivo da solicitação de análise fiscal para cancelamento (e101103).</summary>
public enum JustificativaAnalise
{
    [DFeEnum("1")] TributacaoIncorreta = 1,
    [DFeEnum("2")] CorrecaoAliquota = 2,
    [DFeEnum("9")] OutraJustificativa = 9,
}

/// <summary>cMotivo da rejeição pelo prestador, tomador ou intermediário.</summary>
public enum MotivoRejeicao
{
    [DFeEnum("1")] Duplicidade = 1,
    [DFeEnum("2")] JaEmitidaPeloTomador = 2,
    [DFeEnum("3")] NaoOcorrenciaFatoGerador = 3,
    [DFeEnum("4")] ErroResponsabilidadeTributaria = 4,
    [DFeEnum("5")] ErroValorServico = 5,
    [DFeEnum("9")] Outros = 9,
}

/// <summary>CST do PIS/COFINS (dois dígitos).</summary>
public enum TipoCST
{
    [DFeEnum("00")] Nenhum = 0,
    [DFeEnum("01")] AliquotaBasica = 1,
    [DFeEnum("02")] AliquotaDiferenciada = 2,
    [DFeEnum("03")] AliquotaPorUnidade = 3,
    [DFeEnum("04")] MonofasicaRevendaAliquotaZero = 4,
    [DFeEnum("05")] SubstituicaoTributaria = 5,
    [DFeEnum("06")] AliquotaZero = 6,
    [DFeEnum("07")] Isenta = 7,
    [DFeEnum("08")] SemIncidencia = 8,
    [DFeEnum("09")] Suspensao = 9,
}

/// <summary>tpEmit.</summary>
public enum EmitenteDps
{
    [DFeEnum("1")] Prestador = 1,
}

/// <summary>cMotivo da substituição declarada na DPS (grupo subst).</summary>
public enum MotivoSubstituicao
{
    [DFeEnum("99")] ErroEmissao = 99,
}

/// <summary>finNFSe.</summary>
public enum RTCFinNFSe
{
    [DFeEnum("0")] Normal = 0,
}

/// <summary>indFinal.</summary>
public enum RTCIndFinal
{
    [DFeEnum("0")] NaoConsumo = 0,
    [DFeEnum("1")] Consumo = 1,
}

/// <summary>indDest.</summary>
public enum RTCIndDest
{
    [DFeEnum("0")] PrestadorTomador = 0,
}

/// <summary>statusProcessamento das respostas do ADN.</summary>
public enum StatusProcessamentoDistribuicao
{
    [DFeEnum("NENHUM_DOCUMENTO_LOCALIZADO")] NenhumDocumentoLocalizado = 0,
    [DFeEnum("DOCUMENTOS_LOCALIZADOS")] DocumentosLocalizados = 1,
    [DFeEnum("REJEICAO")] Erro = 2,
}

/// <summary>tipoDocumento de cada item do lote do ADN.</summary>
public enum TipoDocumento
{
    [DFeEnum("NENHUM")] Nenhum = 0,
    [DFeEnum("NFSE")] Nfse = 1,
    [DFeEnum("EVENTO")] Evento = 2,
}
