// Substitui as respostas dos webservices da biblioteca OpenAC.Net.NFSe.Nacional: o envelope de cada chamada
// e o que se lê do JSON do Sefin Nacional e do ADN.
using System.Net;
using OpenAC.Net.NFSe.Nacional.Common.Types;

namespace OpenAC.Net.NFSe.Nacional.Common.Model;

/// <summary>Resultado de uma chamada: status HTTP, o XML enviado e o devolvido e a resposta lida.</summary>
public sealed class NFSeResponse<T> where T : class, new()
{
    /// <summary>Status 2xx.</summary>
    public bool Sucesso { get; internal set; }

    /// <summary>A resposta lida do JSON; nula quando o corpo veio vazio ou não era JSON.</summary>
    public T? Resultado { get; internal set; }

    /// <summary>O XML enviado (assinado); nulo nas consultas.</summary>
    public string? XmlEnvio { get; internal set; }

    /// <summary>O XML devolvido (NFS-e ou evento) ou, sem XML, o corpo da resposta.</summary>
    public string? XmlRetorno { get; internal set; }

    public HttpStatusCode? StatusHttp { get; internal set; }
}

public class RespostaBase
{
    public List<MensagemProcessamento> Erros { get; set; } = [];
    public DateTimeOffset DataHoraProcessamento { get; set; }
}

public sealed class MensagemProcessamento
{
    public string? Codigo { get; set; }
    public string? Descricao { get; set; }
    public string? Mensagem { get; set; }
    public string? Complemento { get; set; }
}

public sealed class RespostaEnvioDps : RespostaBase
{
    public string? ChaveAcesso { get; set; }
    public string? IdDps { get; set; }

    /// <summary>XML da NFS-e gerada, já descompactado.</summary>
    public string? XmlNFSe { get; set; }

    public NotaFiscalServico? NFSe { get; set; }
}

public sealed class RespostaConsultaChaveDps : RespostaBase
{
    public string? Chave { get; set; }
}

public sealed class RespostaConsultaDFe : RespostaBase
{
    public StatusProcessamentoDistribuicao StatusProcessamento { get; set; }
    public List<DFe> Lote { get; set; } = [];
}

public sealed class RespostaEnvioEvento : RespostaBase
{
    /// <summary>XML do evento registrado, já descompactado.</summary>
    public string? XmlEvento { get; set; }
}

/// <summary>Documento distribuído pelo ADN.</summary>
public sealed class DFe
{
    public long NSU { get; set; }
    public string? ChaveAcesso { get; set; }
    public TipoDocumento TipoDocumento { get; set; }
    public TipoEvento? TipoEvento { get; set; }

    /// <summary>O XML do documento, já descompactado.</summary>
    public string? ArquivoXml { get; set; }

    public DateTimeOffset DataHoraGeracao { get; set; }
    public DateTimeOffset DataHoraRecebimento { get; set; }
}
