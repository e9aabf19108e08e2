// Substitui o pedido de registro de evento da biblioteca OpenAC.Net.NFSe.Nacional: o pedido, os eventos que
// o contribuinte envia e a gravação no leiaute nacional (grupo eNNNNNN dentro de infPedReg).
using System.Xml.Linq;
using OpenAC.Net.DFe.Core.Common;
using OpenAC.Net.NFSe.Nacional.Common.Types;
using static OpenAC.Net.NFSe.Nacional.Common.XmlLayout;

namespace OpenAC.Net.NFSe.Nacional.Common.Model;

/// <summary>Pedido de registro de evento (pedRegEvento).</summary>
public sealed class PedidoRegistroEvento
{
    public VersaoNFSe Versao { get; set; } = VersaoNFSe.ve101;

    public InfPedReg Informacoes { get; set; } = new();

    /// <summary>
    /// pedRegEvento sem assinatura. nPedRegEvento sai dos 3 últimos dígitos do Id quando o Id tem a forma
    /// completa (62 caracteres); o Id é gravado como veio.
    /// </summary>
    internal XElement Gravar()
    {
        var i = Informacoes;
        var evento = i.Evento ?? throw new InvalidOperationException("Pedido de evento sem o evento.");
        var (tipo, descricao, campos) = Grupo(evento);

        return E("pedRegEvento", new XAttribute("versao", CodigoLayout.De(Versao)),
            E("infPedReg", new XAttribute("Id", i.Id),
                E("tpAmb", CodigoLayout.De(i.TipoAmbiente)),
                E("verAplic", i.VersaoAplicacao),
                E("dhEvento", DataHora(i.DhEvento)),
                !string.IsNullOrEmpty(i.CNPJAutor) ? E("CNPJAutor", i.CNPJAutor) : Opc("CPFAutor", i.CPFAutor),
                E("chNFSe", i.ChNFSe),
                i.Id is { Length: 62 } id ? E("nPedRegEvento", id[59..]) : null,
                E("e" + CodigoLayout.De(tipo), E("xDesc", descricao), campos)));
    }

    private static (TipoEvento Tipo, string Descricao, object?[] Campos) Grupo(IEventoNFSe evento) => evento switch
    {
        EventoCancelamento c => (TipoEvento.Cancelamento, "Cancelamento de NFS-e",
            [E("cMotivo", CodigoLayout.De(c.CodMotivo)), Opc("xMotivo", c.Motivo)]),
        EventoCancelamentoPorSubstituicao s => (TipoEvento.CancelamentoPorSubstituicao,
            "Cancelamento de NFS-e por Substituicao",
            [E("cMotivo", CodigoLayout.De(s.CodMotivo)), Opc("xMotivo", s.Motivo), E("chSubstituta", s.ChaveSubstituta)]),
        EventoSolicitacaoCancelamento a => (TipoEvento.SolicitacaoCancelamentoAnaliseFiscal,
            "Solicitacao de Analise Fiscal para Cancelamento de NFS-e",
            [E("cMotivo", CodigoLayout.De(a.CodMotivo)), Opc("xMotivo", a.Motivo)]),
        EventoConfirmacaoPrestador => (TipoEvento.ConfirmacaoPrestador, "Confirmacao do Prestador", []),
        EventoConfirmacaoTomador => (TipoEvento.ConfirmacaoTomador, "Confirmacao do Tomador", []),
        EventoConfirmacaoIntermediario => (TipoEvento.ConfirmacaoIntermediario, "Confirmacao do Intermediario", []),
        EventoRejeicaoPrestador r => (TipoEvento.RejeicaoPrestador, "Rejeicao do Prestador", Rejeicao(r.CodMotivo, r.Motivo)),
        EventoRejeicaoTomador r => (TipoEvento.RejeicaoTomador, "Rejeicao do Tomador", Rejeicao(r.CodMotivo, r.Motivo)),
        EventoRejeicaoIntermediario r => (TipoEvento.RejeicaoIntermediario, "Rejeicao do Intermediario",
            Rejeicao(r.CodMotivo, r.Motivo)),
        _ => throw new NotSupportedException($"Evento {evento.GetType().Name} não é enviado por este cliente."),
    };

    private static object?[] Rejeicao(MotivoRejeicao codigo, string? motivo) =>
        [E("cMotivo", CodigoLayout.De(codigo)), Opc("xMotivo", motivo)];
}

/// <summary>Informações do pedido (infPedReg).</summary>
public sealed class InfPedReg
{
    public string Id { get; set; } = string.Empty;
    public DFeTipoAmbiente TipoAmbiente { get; set; } = DFeTipoAmbiente.Homologacao;
    public string VersaoAplicacao { get; set; } = string.Empty;
    public DateTimeOffset DhEvento { get; set; }
    public string? CNPJAutor { get; set; }
    public string? CPFAutor { get; set; }
    public string ChNFSe { get; set; } = string.Empty;
    public IEventoNFSe? Evento { get; set; }
}

/// <summary>Um evento que vai no grupo eNNNNNN do pedido.</summary>
public interface IEventoNFSe;

/// <summary>e101101.</summary>
public sealed class EventoCancelamento : IEventoNFSe
{
    public MotivoCancelamento CodMotivo { get; set; }
    public string? Motivo { get; set; }
}

/// <summary>e105102.</summary>
public sealed class EventoCancelamentoPorSubstituicao : IEventoNFSe
{
    public JustificativaSubstituicao CodMotivo { get; set; }
    public string? Motivo { get; set; }
    public string ChaveSubstituta { get; set; } = string.Empty;
}

/// <summary>e101103.</summary>
public sealed class EventoSolicitacaoCancelamento : IEventoNFSe
{
    public JustificativaAnalise CodMotivo { get; set; }
    public string? Motivo { get; set; }
}

/// <summary>e202201.</summary>
public sealed class EventoConfirmacaoPrestador : IEventoNFSe;

/// <summary>e203202.</summary>
public sealed class EventoConfirmacaoTomador : IEventoNFSe;

/// <summary>e204203.</summary>
public sealed class EventoConfirmacaoIntermediario : IEventoNFSe;

/// <summary>e202205.</summary>
public sealed class EventoRejeicaoPrestador : IEventoNFSe
{
    public MotivoRejeicao CodMotivo { get; set; }
    public string? Motivo { get; set; }
}

/// <summary>e203206.</summary>
public sealed class EventoRejeicaoTomador : IEventoNFSe
{
    public MotivoRejeicao CodMotivo { get; set; }
    public string? Motivo { get; set; }
}

/// <summary>e204207.</summary>
public sealed class EventoRejeicaoIntermediario : IEventoNFSe
{
    public MotivoRejeicao CodMotivo { get; set; }
    public string? Motivo { get; set; }
}
