/*
 * Declares the domain's enumerations for fiscal codes, statuses, kinds and modes. They hold values
 * only, with no behaviour of their own. Members without an explicit value are numbered from 0 in
 * declaration order. Inserting or reordering such a member therefore shifts the number of every
 * member after it.
 */
namespace EmissorNFSe.Domain.Enums;

// Valores: o código oficial do leiaute nacional onde há um (tpAmb, opSimpNac, regApTribSN,
// regEspTrib, procEmi, tpEvento); nos demais, 0 é o estado em que uma linha nova começa.

/// <summary>tpAmb: 1 = produção, 2 = homologação (produção restrita).</summary>
public enum AmbienteFiscal { Producao = 1, Homologacao = 2 }

public enum CanalEntrega { Nuvem, Email, Webhook }

public enum CodigoAlertaOnboarding
{
    NenhumaNota, EmitenteAmbiguo, EmpresaJaCadastrada, EnderecoIncompleto, AmbienteRestrito,
    NotasCanceladas, ServicoSemIbsCbs, SimplesNacionalDivergente,
}

public enum DisponibilidadeCertificado
{
    /// <summary>
    /// Disponivel is 0, so an uninitialised DisponibilidadeCertificado reads as available.
    /// </summary>
    Disponivel, Vencido, SenhaInvalida, SemChavePrivada, ChaveInacessivel, NaoEncontrado, Desconectado,
}

public enum Enquadramento { RegimeNormal, Mei, SimplesNacional }

public enum ModoEnvioEmail { Imediato, EmailMaloteSemanal, EmailMaloteMensal }

public enum ModoOperacao { Cliente, Escritorio }

/// <summary>opSimpNac.</summary>
public enum OpcaoSimplesNacional { NaoOptante = 1, Mei = 2, MeEpp = 3 }

public enum OrigemDocumento { Emitida, SincronizadoAdn }

public enum OrigemEvento { Local, SincronizadoAdn }

public enum PapelRecebimento { Tomador, Intermediario }

/// <summary>procEmi.</summary>
public enum ProcessoEmissao { ViaContribuinte = 1, ViaSitePrefeitura = 2, ViaAplicativo = 3 }

/// <summary>regApTribSN: 1 = tudo pelo Simples; 2 e 3 = ISSQN apurado fora do Simples.</summary>
public enum RegimeApuracaoSimples { Apuracao = 1, Fixo = 2, Sublimite = 3 }

/// <summary>regEspTrib.</summary>
public enum RegimeEspecialTributacao
{
    /// <summary>
    /// The codes skip 2 and 4, so casting either number gives a value with no named member.
    /// </summary>
    Nenhum = 0, Cooperativa = 1, MicroempresaEmpresaPublica = 3, AutonomaLiberalProfissional = 5,
    SociedadeProfissional = 6, LucroReal = 7, LucroPresumido = 8,
}

public enum SituacaoNFSe { Autorizada, Cancelada, Substituida, CancelamentoEmAnalise, Bloqueada, Denegada }

/// <summary>
/// Inválido keeps its accent in the identifier, so ToString and Enum.Parse use the accented text.
/// </summary>
public enum StatusArquivoOnboarding { Importado, Duplicado, Inválido, NaoReconhecido, OutroEmitente, Ignorado }

/// <summary>
/// With Pendente at 0, a queue item whose status is never set reads as pending.
/// </summary>
public enum StatusFila { Pendente, Processando, FalhaTemporaria, FalhaDefinitiva, Enviado }

public enum StatusManifestacao { Pendente, Confirmada, Rejeitada, Desconhecida, ConfirmadaTacita }

/// <summary>
/// NuncaSincronizado is 0, so a company with no sync history starts in that state.
/// </summary>
public enum StatusSincronizacao
{
    NuncaSincronizado, Sucesso, SemNovosDocumentos, Erro, BloqueadoPorLimiteDiario, CertificadoIndisponivel,
}

public enum StatusTransmissao { ProntaParaEnvio, PendenteComunicacao, Autorizada, Rejeitada }

public enum TipoCertificado { A1Importado, A1RepositorioWindows }

public enum TipoDocumentoDistribuido { Desconhecido, Nfse, Evento }

public enum TipoDocumentoFederal { Cnpj, Cpf }

public enum TipoDocumentoXml { Desconhecido, Nfse, Dps, Evento }

/// <summary>Código de seis dígitos do evento (tpEvento), que compõe ids e nomes de arquivo.</summary>
public enum TipoEventoFiscal
{
    /// <summary>
    /// Every value has six digits, so the plain integer cast already gives the code used in ids and
    /// file names.
    /// </summary>
    Cancelamento = 101101,
    SolicitacaoAnaliseCancelamento = 101103,
    CancelamentoPorSubstituicao = 105102,
    CancelamentoDeferido = 105104,
    CancelamentoIndeferido = 105105,
    ConfirmacaoPrestador = 202201,
    RejeicaoPrestador = 202205,
    ConfirmacaoTomador = 203202,
    RejeicaoTomador = 203206,
    ConfirmacaoIntermediario = 204203,
    RejeicaoIntermediario = 204207,
    ConfirmacaoTacita = 205204,
    AnulacaoRejeicao = 205208,
    CancelamentoOficio = 305101,
    BloqueioOficio = 305102,
    DesbloqueioOficio = 305103,
    // Sem código oficial: registrados só localmente.
    ManifestacaoDesconhecimento = 900001,
    /// <summary>
    /// The local-only codes continue the 900000 series, so a new local event takes the next number
    /// there.
    /// </summary>
    CancelamentoManifestacao = 900002,
}

public enum TipoIdentificacaoPessoa { NaoInformado, Cnpj, Cpf, Estrangeiro }

public enum TipoItemMalote { NotaEmitida, NotaTomada, EventoNota, ResumoCompetencia, MaloteMensal }
