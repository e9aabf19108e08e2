namespace EmissorNFSe.Infrastructure.Armazenamento;

/// <summary>
/// Onde o aplicativo guarda banco, logs e documentos. Por padrão no <c>LocalAppData</c> do usuário
/// (nunca na pasta de instalação), e a estrutura é montada no primeiro uso.
/// </summary>
public sealed class CaminhosAplicativo
{
    /// <param name="raizPersonalizada">Pasta raiz diferente do padrão (opcional, imutável após a construção).</param>
    public CaminhosAplicativo(string nomeAplicativo, string? raizPersonalizada = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nomeAplicativo);
        // Invalid file-name characters are dropped, not replaced. On a platform where "/" is
        // invalid, "A/B" becomes "AB".
        var limpo = string.Concat(nomeAplicativo.Split(Path.GetInvalidFileNameChars())).Trim();

        // Only null falls back to LocalAppData. A custom root is used exactly as given, without
        // the cleanup above.
        Raiz = raizPersonalizada
               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), limpo);
    }

    public string Raiz { get; }
    public string PastaDados => Path.Combine(Raiz, "dados");
    public string ArquivoBanco => Path.Combine(PastaDados, "emissor.db");
    public string PastaDocumentos => Path.Combine(Raiz, "documentos");
    public string PastaLogs => Path.Combine(Raiz, "logs");
    public string PastaTemporaria => Path.Combine(Raiz, "tmp");

    /// <summary>Cria as pastas se não existirem (primeira execução).</summary>
    public void GarantirEstrutura()
    {
        // CreateDirectory does nothing for folders that already exist, so this can run on every
        // start.
        Directory.CreateDirectory(PastaDados);
        Directory.CreateDirectory(PastaDocumentos);
        Directory.CreateDirectory(PastaLogs);
        Directory.CreateDirectory(PastaTemporaria);
    }

    /// <summary>Connection string SQLite do banco do aplicativo.</summary>
    public string ConnectionString
        => $"Data Source={ArquivoBanco};Cache=Private;Pooling=True";
}
