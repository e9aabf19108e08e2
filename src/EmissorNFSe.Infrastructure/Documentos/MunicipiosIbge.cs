using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace EmissorNFSe.Infrastructure.Documentos;

/// <summary>Municípios brasileiros com código IBGE e UF, lidos do recurso embutido municipios-ibge.csv (código;nome;UF, uma linha cada). Carregado uma vez, na primeira consulta.</summary>
public static class MunicipiosIbge
{
    private static readonly object Trava = new();
    private static Dictionary<string, (string Nome, string Uf)>? _porCodigo;
    private static Dictionary<string, string>? _porNome;

    /// <summary>Nome e UF do código IBGE (ex.: 3550308 → São Paulo/SP) — null se o código não está na tabela.</summary>
    public static (string Nome, string Uf)? PorCodigo(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        Carregar();
        // The code is only trimmed and then compared ordinally, so "03550308" does not find
        // "3550308".
        return _porCodigo!.TryGetValue(codigo.Trim(), out var p) ? p : null;
    }

    /// <summary>Código IBGE do município+UF (ex.: "São Paulo"/"SP" → 3550308) — null se o par não está na tabela.</summary>
    public static string? Codigo(string municipio, string uf)
    {
        if (string.IsNullOrWhiteSpace(municipio) || string.IsNullOrWhiteSpace(uf)) return null;
        Carregar();
        return _porNome!.TryGetValue(Chave(municipio, uf), out var c) ? c : null;
    }

    // Sem acento e maiúsculo, hífen e apóstrofo viram espaço — "SÃO PAULO" e "São Paulo" dão a mesma chave.
    private static string Chave(string municipio, string uf)
        => Normalizar(municipio) + "|" + uf.Trim().ToUpperInvariant();

    private static string Normalizar(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits "Ã" into "A" plus a combining tilde, and the tilde is then dropped.
        foreach (var ch in s.Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch is '\'' or '-' ? ' ' : char.ToUpperInvariant(ch));
        // Runs of spaces collapse into one, so "Embu-Guaçu" becomes "EMBU GUACU" and "Pau d'Arco"
        // becomes "PAU D ARCO".
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static void Carregar()
    {
        // The check outside the lock reads only _porNome, which is why it is assigned last.
        if (_porNome is not null) return;
        lock (Trava)
        {
            if (_porNome is not null) return;
            // 5600 is only the initial capacity, and the dictionaries grow if the file has more
            // lines.
            var porCodigo = new Dictionary<string, (string, string)>(5600, StringComparer.Ordinal);
            var porNome = new Dictionary<string, string>(5600, StringComparer.Ordinal);
            var asm = Assembly.GetExecutingAssembly();
            var recurso = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".municipios-ibge.csv", StringComparison.Ordinal));
            // If the resource is not found, both tables stay empty. Every lookup then returns
            // null, and loading is never retried.
            if (recurso is not null && asm.GetManifestResourceStream(recurso) is { } s)
            {
                using var rd = new StreamReader(s, Encoding.UTF8);
                for (var linha = rd.ReadLine(); linha is not null; linha = rd.ReadLine())
                {
                    var p = linha.Split(';');
                    // Blank lines, and any line with a ';' inside the name, are skipped.
                    if (p.Length != 3) continue;
                    // A repeated code keeps its last line, while a repeated name and UF pair keeps
                    // its first code.
                    porCodigo[p[0]] = (p[1], p[2]);
                    porNome.TryAdd(Chave(p[1], p[2]), p[0]);
                }
            }
            // Keep this order. Assigning _porNome first could let a concurrent PorCodigo find
            // _porCodigo still null.
            _porCodigo = porCodigo;
            _porNome = porNome;
        }
    }
}
