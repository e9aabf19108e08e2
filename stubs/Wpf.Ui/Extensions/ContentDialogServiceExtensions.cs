// Stands in for the WPF-UI library: the alert (one close button) shown through the dialog service.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Extensions;

public static class ContentDialogServiceExtensions
{
    public static Task<ContentDialogResult> ShowAlertAsync(this IContentDialogService dialogService,
        string title, string message, string closeButtonText)
    {
        ArgumentNullException.ThrowIfNull(dialogService);
        return dialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = title,
            Content = message,
            CloseButtonText = closeButtonText
        });
    }
}
