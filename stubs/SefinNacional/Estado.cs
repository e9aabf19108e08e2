// Stands in for the national NFS-e services (SEFIN Nacional and ADN): the in-memory state of issued notes, their
// events and the distribution NSUs, with the rules those services apply. Every public method is thread-safe.
using System.Globalization;

namespace SefinNacional;

public sealed record Resposta(int Status, object Corpo);

internal sealed record Documento(long Nsu, string Chave, string Tipo, string? TipoEvento, string Xml, string DataHora);

internal sealed class Nota
{
    public required string Chave { get; init; }
    public required string IdDps { get; init; }
    public required long Numero { get; init; }
    public required string DhProc { get; init; }
    public required Partes Partes { get; init; }
    public required decimal ValorServico { get; init; }
    public required decimal ValorLiquido { get; init; }
    public bool Cancelada { get; set; }

    public bool Envolve(string doc)
        => doc == Partes.Emitente || doc == Partes.Prestador || doc == Partes.Tomador || doc == Partes.Intermediario;
}

public sealed class Estado(int limiteDiario)
{
    private const string VerAplic = Leiaute.VerAplic;
    private readonly Lock _trava = new();
    private readonly Dictionary<string, Nota> _notas = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _chavePorDps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _ultimoNumero = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Doc, DateOnly Dia), int> _consultas = new();
    private readonly HashSet<string> _pedidosEvento = new(StringComparer.Ordinal);
    private readonly List<Documento> _documentos = [];
    private long _nsu;

    public Resposta Emitir(string? dpsB64)
    {
        var agora = Leiaute.Agora();
        DpsLida dps;
        try { dps = Leiaute.LerDps(dpsB64); }
        catch (Recusa r) { return Recusar(400, agora, r.TpAmb, r.IdDps, r.Erros); }

        string chave, xml;
        lock (_trava)
        {
            if (_chavePorDps.ContainsKey(dps.Id))
                return Recusar(400, agora, dps.TpAmb, dps.Id,
                    [new Erro("E0014", "DPS ja existe: a DPS com este Id ja gerou uma NFS-e.", dps.Id)]);
            var numero = _ultimoNumero[dps.Partes.Emitente] = _ultimoNumero.GetValueOrDefault(dps.Partes.Emitente) + 1;
            do chave = Leiaute.ChaveAcesso(dps, numero, agora);
            while (_notas.ContainsKey(chave));
            var nsu = ++_nsu;
            var (texto, liquido) = Leiaute.MontarNfse(dps, chave, numero, nsu, agora);
            xml = texto;
            _notas[chave] = new Nota
            {
                Chave = chave, IdDps = dps.Id, Numero = numero, DhProc = agora, Partes = dps.Partes,
                ValorServico = dps.ValorServico, ValorLiquido = liquido
            };
            _chavePorDps[dps.Id] = chave;
            _documentos.Add(new Documento(nsu, chave, "NFSE", null, xml, agora));
        }

        return new Resposta(201, new
        {
            tipoAmbiente = dps.TpAmb, versaoAplicativo = VerAplic, dataHoraProcessamento = agora, idDps = dps.Id,
            chaveAcesso = chave, nfseXmlGZipB64 = Leiaute.Compactar(xml), alertas = Array.Empty<Erro>()
        });
    }

    public Resposta ChavePorDps(string idDps)
    {
        lock (_trava)
        {
            return _chavePorDps.TryGetValue(idDps, out var chave)
                ? new Resposta(200, new { chaveAcesso = chave, idDps, dataHoraProcessamento = _notas[chave].DhProc })
                : new Resposta(404, new { erros = Array.Empty<Erro>() });
        }
    }

    public Resposta RegistrarEvento(string chave, string? pedidoB64)
    {
        var agora = Leiaute.Agora();
        PedidoLido ped;
        try { ped = Leiaute.LerPedidoEvento(pedidoB64, chave); }
        catch (Recusa r) { return Recusar(400, agora, r.TpAmb, null, r.Erros); }

        string xml;
        lock (_trava)
        {
            if (!_notas.TryGetValue(chave, out var nota))
                return Recusar(404, agora, ped.TpAmb, null, [new Erro("E0005", "NFS-e nao encontrada.", chave)]);
            if (_pedidosEvento.Contains(ped.Id))
                return Recusar(400, agora, ped.TpAmb, null, [new Erro("E0009", "Pedido de evento ja registrado.", ped.Id)]);
            var (papel, autorizado) = ped.Tipo switch
            {
                "101101" or "105102" or "101103" => ("emitente", nota.Partes.Emitente),
                "202201" or "202205" => ("prestador", nota.Partes.Prestador),
                "203202" or "203206" => ("tomador", nota.Partes.Tomador),
                _ => ("intermediario", nota.Partes.Intermediario)
            };
            if (autorizado is null || autorizado != ped.Autor)
                return Recusar(400, agora, ped.TpAmb, null,
                    [new Erro("E0006", $"O autor do pedido nao e o {papel} da NFS-e.", ped.Autor)]);
            var cancelamento = ped.Tipo is "101101" or "105102";
            if (cancelamento && nota.Cancelada)
                return Recusar(400, agora, ped.TpAmb, null, [new Erro("E0007", "NFS-e ja cancelada.", chave)]);

            var sequencia = _documentos.Count(d => d.Chave == chave && d.TipoEvento == ped.Tipo) + 1;
            var nsu = ++_nsu;
            xml = Leiaute.MontarEvento(ped, chave, sequencia, nsu, agora);
            _documentos.Add(new Documento(nsu, chave, "EVENTO", ped.Tipo, xml, agora));
            _pedidosEvento.Add(ped.Id);
            if (cancelamento) nota.Cancelada = true;
        }

        return new Resposta(201, new
        {
            tipoAmbiente = ped.TpAmb, versaoAplicativo = VerAplic, dataHoraProcessamento = agora,
            eventoXmlGZipB64 = Leiaute.Compactar(xml)
        });
    }

    public Resposta DocumentosDaChave(string chave)
    {
        lock (_trava)
        {
            return _notas.ContainsKey(chave)
                ? Lote(_documentos.Where(d => d.Chave == chave))
                : new Resposta(404, new { statusProcessamento = "NENHUM_DOCUMENTO_LOCALIZADO", loteDFe = Array.Empty<object>() });
        }
    }

    public Resposta Distribuir(string ultimoNsu, string? doc)
    {
        if (doc is null || doc.Length is not (11 or 14) || !doc.All(char.IsAsciiDigit)
            || !long.TryParse(ultimoNsu, NumberStyles.None, CultureInfo.InvariantCulture, out var nsu))
            return new Resposta(400, new
            {
                statusProcessamento = "REJEICAO", loteDFe = Array.Empty<object>(),
                erros = new[] { new Erro("E0010", "Consulta invalida: cnpjConsulta deve ter 11 ou 14 digitos e o NSU ser numerico.", doc) }
            });

        lock (_trava)
        {
            var dia = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(Leiaute.Brasilia).DateTime);
            var feitas = _consultas[(doc, dia)] = _consultas.GetValueOrDefault((doc, dia)) + 1;
            if (feitas > limiteDiario)
                return new Resposta(429, new { erros = new[] { new Erro("E429", "Limite diario de consultas atingido", null) } });
            var achados = _documentos.Where(d => d.Nsu > nsu && _notas[d.Chave].Envolve(doc)).Take(50).ToList();
            return achados.Count > 0
                ? Lote(achados)
                : new Resposta(404, new
                {
                    statusProcessamento = "NENHUM_DOCUMENTO_LOCALIZADO", loteDFe = Array.Empty<object>(), erros = Array.Empty<Erro>()
                });
        }
    }

    public byte[]? Danfse(string chave)
    {
        lock (_trava)
        {
            return _notas.TryGetValue(chave, out var n) ? DanfsePdf.Gerar(n) : null;
        }
    }

    private static Resposta Lote(IEnumerable<Documento> documentos) => new(200, new
    {
        statusProcessamento = "DOCUMENTOS_LOCALIZADOS",
        loteDFe = documentos.Select(d => new
        {
            nsu = d.Nsu, chaveAcesso = d.Chave, tipoDocumento = d.Tipo, tipoEvento = d.TipoEvento,
            arquivoXml = Leiaute.Compactar(d.Xml), dataHoraGeracao = d.DataHora, dataHoraRecebimento = d.DataHora
        }).ToList(),
        alertas = Array.Empty<Erro>(),
        erros = Array.Empty<Erro>()
    });

    private static Resposta Recusar(int status, string agora, int tpAmb, string? idDps, IReadOnlyList<Erro> erros)
        => new(status, new
        {
            tipoAmbiente = tpAmb, versaoAplicativo = VerAplic, dataHoraProcessamento = agora, idDps, erros
        });
}
