// Stands in for the WPF-UI library: the service that shows dialogs in the ContentDialogHost of the
// main window.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface IContentDialogService
{
    void SetDialogHost(ContentDialogHost dialogHost);

    Task<ContentDialogResult> ShowSimpleDialogAsync(SimpleContentDialogCreateOptions options);
}

public class ContentDialogService : IContentDialogService
{
    private ContentDialogHost? _host;

    public void SetDialogHost(ContentDialogHost dialogHost) => _host = dialogHost;

    public Task<ContentDialogResult> ShowSimpleDialogAsync(SimpleContentDialogCreateOptions options)
    {
        if (_host is null)
        {
            throw new InvalidOperationException("Nenhum ContentDialogHost foi informado (SetDialogHost).");
        }

        return _host.MostrarAsync(options);
    }
}
