// Stands in for the WPF-UI library: the service that shows notices in the SnackbarPresenter of the
// main window.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        if (_presenter is null)
        {
            throw new InvalidOperationException("Nenhum SnackbarPresenter foi informado (SetSnackbarPresenter).");
        }

        _presenter.Mostrar(title, message, appearance, icon, timeout);
    }
}
