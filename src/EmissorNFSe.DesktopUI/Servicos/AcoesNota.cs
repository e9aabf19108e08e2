/*
 * Runs the actions for an issued note. Printing, e-mail and WhatsApp each first obtain the DANFSe
 * PDF through PdfAsync, which builds it from the XML when it is missing and warns the user when it
 * cannot. E-mail and WhatsApp hand the PDF and the XML path to the sharing service. E-mail sends
 * both to the addresses typed in, while WhatsApp uses the link the service returns to compose a
 * wa.me message. Results are reported through Dialogos. Abrir opens files and URLs through the
 * shell.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.DesktopUI.Paginas;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Servicos;

// Ações disponíveis sobre uma nota já emitida: envio por e-mail, WhatsApp e impressão do DANFSe.
public sealed class AcoesNota
{
    /// <summary>
    /// Used to format the service value as Brazilian currency, e.g. 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly Dialogos _dialogos;
    private readonly ArmazenamentoDocumentos _armazenamento;
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly CompartilhamentoNotaService _compartilhamento;
    private readonly AppState _estado;

    public AcoesNota(Dialogos dialogos, ArmazenamentoDocumentos armazenamento,
        IDbContextFactory<EmissorDbContext> fabrica, CompartilhamentoNotaService compartilhamento, AppState estado)
    {
        _dialogos = dialogos;
        _armazenamento = armazenamento;
        _fabrica = fabrica;
        _compartilhamento = compartilhamento;
        _estado = estado;
    }

    public async Task ImprimirAsync(NotaFiscalBase nota)
    {
        var pdf = await PdfAsync(nota);
        if (pdf == null)
        {
            return;
        }

        try
        {
            // A false result shows nothing, and only the listed exception types fall back to
            // opening the PDF; any other exception propagates to the caller.
            if (await ImpressaoPdf.ImprimirAsync(pdf, $"NFS-e {nota.NumeroNFSe}"))
            {
                _dialogos.Sucesso("Impressão", $"DANFSe da nota nº {nota.NumeroNFSe} enviado para a impressora.");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or System.Printing.PrintSystemException)
        {
            // Se a impressão falhar, entrega o PDF ao visualizador, de onde a nota pode ser impressa.
            _dialogos.Aviso("Não foi possível imprimir", $"{ex.Message}\nO PDF será aberto para você imprimir por ele (Ctrl+P).");
            Abrir(pdf);
        }
    }

    public async Task EmailAsync(NotaFiscalBase nota, string? emailSugerido)
    {
        var pedido = await _dialogos.PedirEmailAsync($"Enviar NFS-e nº {nota.NumeroNFSe} por e-mail", emailSugerido);
        // A null result means the e-mail dialog was dismissed, and nothing is sent.
        if (pedido == null)
        {
            return;
        }

        var pdf = await PdfAsync(nota);
        // The PDF and XML paths may each be null here, and they are passed to the sharing service
        // as they are.
        var resultado = await _compartilhamento.CompartilharAsync(nota, pdf, Xml(nota), pedido.Value.Destinos, pedido.Value.Mensagem);
        if (resultado.Sucesso)
        {
            _dialogos.Sucesso("E-mail enviado", $"NFS-e nº {nota.NumeroNFSe} enviada para {pedido.Value.Destinos} com PDF e XML anexos.");
        }
        else
        {
            await _dialogos.AlertaAsync("E-mail não enviado", resultado.Erro ?? "Falha desconhecida.");
        }
    }

    public async Task WhatsAppAsync(NotaFiscalBase nota, string? telefone)
    {
        var pdf = await PdfAsync(nota);
        // Called without recipients, the service is used for its Link, which is embedded in the
        // message.
        var resultado = await _compartilhamento.CompartilharAsync(nota, pdf, Xml(nota));
        if (!resultado.Sucesso)
        {
            await _dialogos.AlertaAsync("Não foi possível preparar o link da nota", resultado.Erro ?? "Falha desconhecida.");
            return;
        }

        // Sem telefone o WhatsApp deixa o usuário escolher o contato.
        var numero = new string((telefone ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (numero.Length is 10 or 11)
        {
            numero = "55" + numero;
        }

        // A null current company leaves the name blank in the text.
        var texto = $"Olá! Segue a NFS-e nº {nota.NumeroNFSe} de {_estado.EmpresaAtual?.RazaoSocial}, " +
                    $"valor {nota.ValorServico.ToString("C", PtBr)}.\n" +
                    $"Abra o PDF ou baixe o XML: {resultado.Link}\n" +
                    $"Chave de acesso: {nota.ChaveAcesso}";
        // The whole text is percent-encoded so the line breaks and symbols survive in the query
        // string.
        Abrir("https://wa.me/" + numero + "?text=" + Uri.EscapeDataString(texto));
        _dialogos.Sucesso("WhatsApp aberto", numero.Length > 0
            ? "A mensagem com o link da nota já está pronta: é só apertar Enviar."
            : "Cliente sem telefone no cadastro: escolha o contato no WhatsApp e envie a mensagem com o link.");
    }

    /// <summary>
    /// Returns the PDF's path or null, and the warning is already shown on null, so callers just
    /// return.
    /// </summary>
    private async Task<string?> PdfAsync(NotaFiscalBase nota)
    {
        // Notas sem PDF guardado têm o DANFSe montado aqui a partir do XML.
        var pdf = await NotasViewModelBase.GarantirDanfseAsync(nota, _armazenamento, _fabrica);
        if (pdf == null)
        {
            _dialogos.Aviso("PDF indisponível", "Não foi possível montar o DANFSe a partir do XML desta nota.");
        }

        return pdf;
    }

    /// <summary>
    /// Returns an absolute path only when the note has an XML path and the stored file exists;
    /// otherwise null.
    /// </summary>
    private string? Xml(NotaFiscalBase nota) =>
        nota.CaminhoXml != null && _armazenamento.Existe(nota.CaminhoXml) ? _armazenamento.Absoluto(nota.CaminhoXml) : null;

    /// <summary>
    /// UseShellExecute makes Windows open the target with its associated program, the default
    /// browser for URLs and the PDF viewer for files.
    /// </summary>
    internal static void Abrir(string alvo) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(alvo) { UseShellExecute = true });
}
