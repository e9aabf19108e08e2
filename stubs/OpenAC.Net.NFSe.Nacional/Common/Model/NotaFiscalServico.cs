// Substitui o modelo da NFS-e da biblioteca OpenAC.Net.NFSe.Nacional: só a leitura do número da nota.
using System.Globalization;
using System.Text;
using static OpenAC.Net.NFSe.Nacional.Common.XmlLayout;

namespace OpenAC.Net.NFSe.Nacional.Common.Model;

/// <summary>NFS-e gerada pelo Sefin Nacional a partir da DPS.</summary>
public sealed class NotaFiscalServico
{
    public InfNFSe Informacoes { get; set; } = new();

    /// <summary>Lê a NFS-e (raiz ou descendente NFSe) do texto XML; exige infNFSe e nNFSe.</summary>
    public static NotaFiscalServico Load(string xml, Encoding encoding)
    {
        var inf = Achar(Carregar(xml), "NFSe").Filho("infNFSe") ?? throw new FormatException("NFS-e sem infNFSe.");
        return new NotaFiscalServico
        {
            Informacoes = new InfNFSe
            {
                NumeroNFSe = long.Parse(inf.Exigir("nNFSe"), NumberStyles.None, CultureInfo.InvariantCulture),
            },
        };
    }
}

public sealed class InfNFSe
{
    public long NumeroNFSe { get; set; }
}
