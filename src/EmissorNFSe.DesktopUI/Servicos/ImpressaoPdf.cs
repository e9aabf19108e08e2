using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Imprime o PDF da nota na impressora escolhida na janela de impressão. Cada página é
/// renderizada pelo leitor de PDF do Windows em imagem e ocupa a área imprimível.
/// </summary>
public static class ImpressaoPdf
{
    /// <summary>
    /// Render resolution in dots per inch. The page width is taken in units of 1/96 inch.
    /// </summary>
    private const double Dpi = 300;

    /// <summary>true se mandou (Cancelar na janela da impressora = false).</summary>
    public static async Task<bool> ImprimirAsync(string caminhoPdf, string tituloTrabalho)
    {
        // Pages are rendered before the printer dialog opens, so an empty or unreadable PDF fails
        // before the user chooses a printer.
        var paginas = await RenderizarAsync(caminhoPdf);
        if (paginas.Count == 0)
        {
            throw new InvalidOperationException("O PDF não tem páginas.");
        }

        // Page ranges are off because every rendered page is always printed.
        PrintDialog dlg = new() { UserPageRangeEnabled = false };
        if (dlg.ShowDialog() != true)
        {
            return false;
        }

        FixedDocument doc = new();
        double w = dlg.PrintableAreaWidth;
        double h = dlg.PrintableAreaHeight;
        // Each page takes the printable area of the chosen printer, not the PDF's own size.
        doc.DocumentPaginator.PageSize = new Size(w, h);

        foreach (BitmapSource src in paginas)
        {
            // Uniform keeps the page proportions, so blank bands may be left on one side.
            Image img = new() { Source = src, Stretch = Stretch.Uniform, Width = w, Height = h };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            FixedPage page = new() { Width = w, Height = h };
            page.Children.Add(img);

            PageContent pc = new();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }

        dlg.PrintDocument(doc.DocumentPaginator, tituloTrabalho);
        return true;
    }

    /// <summary>O Windows.Data.Pdf devolve stream do WinRT; vira BitmapSource no stream do .NET.</summary>
    private static async Task<List<BitmapSource>> RenderizarAsync(string caminhoPdf)
    {
        StorageFile arquivo = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(caminhoPdf));
        PdfDocument pdf = await PdfDocument.LoadFromFileAsync(arquivo);
        List<BitmapSource> lista = [];

        for (uint n = 0; n < pdf.PageCount; n++)
        {
            using PdfPage pagina = pdf.GetPage(n);
            using InMemoryRandomAccessStream png = new();

            var larguraPontos = pagina.Size.Width;
            // Example: a width of 816 gives 816 / 96 * 300 = 2550 px. Only the width is given.
            uint larguraPx = (uint)Math.Round(larguraPontos / 96.0 * Dpi);
            await pagina.RenderToStreamAsync(png, new PdfPageRenderOptions
            {
                DestinationWidth = larguraPx,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255) // fundo branco, não transparente
            });

            BitmapImage bmp = new();
            bmp.BeginInit();
            // OnLoad decodes during EndInit, so the bitmap does not depend on the stream after the
            // using block disposes it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = png.AsStreamForRead();
            bmp.EndInit();
            // Frozen so the bitmap can be used from another thread.
            bmp.Freeze();
            lista.Add(bmp);
        }

        return lista;
    }
}
