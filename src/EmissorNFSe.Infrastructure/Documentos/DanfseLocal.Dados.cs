/*
 * Wraps an NFS-e element and exposes the groups the drawing code reads, split between the infNFSe
 * part returned by the provider and the DPS part sent by the issuer. The constructor resolves
 * every group once by walking direct children. A missing parent therefore leaves every group under
 * it null instead of throwing, and only a missing infNFSe fails. V, D and Dec then turn those
 * nullable groups into trimmed text or numbers, and absent or blank values come back as null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace EmissorNFSe.Infrastructure.Documentos;

public static partial class DanfseLocal
{
    /// <summary>
    /// Dados da NFS-e extraídos do XML autorizado pelo provedor.
    /// O arquivo do provedor traz os campos da NFS-e; a DPS traz identificação, serviço e tributação.
    /// </summary>
    private sealed class Dados
    {
        public Dados(XElement nfse)
        {
            Inf = Filho(nfse, "infNFSe") ?? throw new InvalidOperationException("NFS-e sem infNFSe.");
            Dps = Filho(Filho(Inf, "DPS"), "infDPS");
            Prest = Filho(Dps, "prest");
            Emit = Filho(Inf, "emit");
            Toma = Filho(Dps, "toma");
            Interm = Filho(Dps, "interm");
            Serv = Filho(Dps, "serv");
            Valores = Filho(Inf, "valores");
            ValoresDps = Filho(Dps, "valores");
            Trib = Filho(ValoresDps, "trib");
            TribMun = Filho(Trib, "tribMun");
            TribFed = Filho(Trib, "tribFed");
            IbsNfse = Filho(Inf, "IBSCBS");
            IbsDps = Filho(Dps, "IBSCBS");
            // When the DPS has no tpEmit, the issuer is taken to be the provider ("1"). That is
            // the case in which the drawing code lets the emit group fill in provider data.
            TpEmit = V(Dps, "tpEmit") ?? "1";
        }

        public XElement Inf { get; }

        public XElement? Dps { get; }

        public XElement? Prest { get; }

        public XElement? Emit { get; }

        public XElement? Toma { get; }

        public XElement? Interm { get; }

        public XElement? Serv { get; }

        public XElement? Valores { get; }

        public XElement? ValoresDps { get; }

        public XElement? Trib { get; }

        public XElement? TribMun { get; }

        public XElement? TribFed { get; }

        public XElement? IbsNfse { get; }

        public XElement? IbsDps { get; }

        public string TpEmit { get; }

        /// <summary>
        /// Matches on the local name only, so elements in any XML namespace are found. It returns
        /// the first direct child, or null when the parent is null.
        /// </summary>
        public static XElement? Filho(XElement? pai, string nome)
            => pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

        /// <summary>
        /// Walks the path one direct child at a time. Any missing step yields null, and a value
        /// that is empty or only whitespace also yields null.
        /// </summary>
        public string? V(XElement? pai, params string[] caminho)
        {
            var atual = pai;
            foreach (var nome in caminho)
            {
                atual = Filho(atual, nome);
            }

            var v = atual?.Value.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>Primeiro valor de <paramref name="nome"/> no escopo, em qualquer nível.</summary>
        public static string? D(XElement? escopo, string nome)
        {
            var v = escopo?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Parses with the invariant culture, where the point is the decimal separator, so
        /// "1234.56" gives 1234.56. Null or unparseable text gives null.
        /// </summary>
        public decimal? Dec(string? s)
            => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
