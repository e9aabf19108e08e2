using PdfSharp.Fonts;

namespace EmissorNFSe.Infrastructure.Documentos;

/// <summary>Resolvedor de fontes do PdfSharp lido dos arquivos da pasta de fontes do Windows (%WINDIR%\Fonts), sem depender de GDI+.</summary>
internal sealed class FontesWindows : IFontResolver
{
    private static readonly string Pasta = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    // nome da família + estilo (vazio = regular, "b" = bold, "i" = itálico, "bi" = ambos) → arquivo na pasta de Fonts.
    private static readonly Dictionary<string, string> Arquivos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial#"] = "arial.ttf",
        ["Arial#b"] = "arialbd.ttf",
        ["Arial#i"] = "ariali.ttf",
        ["Arial#bi"] = "arialbi.ttf",
        ["Microsoft Sans Serif#"] = "micross.ttf",
        ["Courier New#"] = "cour.ttf",
        ["Courier New#b"] = "courbd.ttf",
    };

    /// <summary>Família pedida que está no mapa resolve na pasta de fontes do Windows; qualquer outra cai em Arial. Estilo sem arquivo usa o regular da família com o estilo simulado (ex.: "Courier New" itálico → Courier New regular simulando itálico); sem o regular, Arial.</summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // The family is kept when any of its styles is in the map. Otherwise every style falls
        // back to Arial.
        var familia = Arquivos.Keys.Any(k => k.StartsWith(familyName + "#", StringComparison.OrdinalIgnoreCase)) ? familyName : "Arial";
        var estilo = (bold ? "b" : "") + (italic ? "i" : "");
        var chave = familia + "#" + estilo;
        if (Arquivos.ContainsKey(chave) && File.Exists(Path.Combine(Pasta, Arquivos[chave])))
            return new FontResolverInfo(chave);
        var regular = familia + "#";
        // The regular face is passed with bold and italic, so PdfSharp simulates the missing
        // style.
        return new FontResolverInfo(Arquivos.ContainsKey(regular) && File.Exists(Path.Combine(Pasta, Arquivos[regular])) ? regular : "Arial#", bold, italic);
    }

    /// <summary>Lê o .ttf do Windows — o PdfSharp embute os bytes no documento, então o PDF fica igual em qualquer máquina. Null se a face não está no mapa ou o arquivo não existe.</summary>
    public byte[] GetFont(string faceName)
    {
        // A face outside the map, or one whose file is missing, returns null.
        if (!Arquivos.TryGetValue(faceName, out var arquivo) || !File.Exists(Path.Combine(Pasta, arquivo)))
            return null!;
        return File.ReadAllBytes(Path.Combine(Pasta, arquivo));
    }
}
