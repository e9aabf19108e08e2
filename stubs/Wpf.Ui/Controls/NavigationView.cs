// Stands in for the WPF-UI library: the side menu with the page area. Pages are found by type in
// the service container (SetServiceProvider), so a page registered as a singleton is the same
// instance on every visit and its Loaded fires each time it is shown. The look is in
// Themes/Generic.xaml.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

[TemplatePart(Name = "PART_Menu", Type = typeof(ListBox))]
[TemplatePart(Name = "PART_Quadro", Type = typeof(Frame))]
public class NavigationView : System.Windows.Controls.Control
{
    public static readonly DependencyProperty PaneHeaderProperty = DependencyProperty.Register(
        nameof(PaneHeader), typeof(object), typeof(NavigationView), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty PaneFooterProperty = DependencyProperty.Register(
        nameof(PaneFooter), typeof(object), typeof(NavigationView), new FrameworkPropertyMetadata(null));

    private readonly ObservableCollection<object> _itens = [];
    private IServiceProvider? _servicos;
    private ListBox? _menu;
    private Frame? _quadro;
    private object? _paginaAtual;
    private bool _sincronizandoMenu;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    /// <summary>Conteúdo no alto do menu lateral.</summary>
    public object? PaneHeader
    {
        get => GetValue(PaneHeaderProperty);
        set => SetValue(PaneHeaderProperty, value);
    }

    /// <summary>Conteúdo no pé do menu lateral.</summary>
    public object? PaneFooter
    {
        get => GetValue(PaneFooterProperty);
        set => SetValue(PaneFooterProperty, value);
    }

    /// <summary>Itens do menu (NavigationViewItem), na ordem em que aparecem.</summary>
    public IList MenuItems => _itens;

    /// <summary>Container de onde as páginas são obtidas pelo tipo.</summary>
    public void SetServiceProvider(IServiceProvider serviceProvider) => _servicos = serviceProvider;

    public bool Navigate(Type pageType) => Navigate(pageType, null);

    /// <summary>
    /// Mostra a página do tipo pedido, esteja ou não no menu, e marca o item do menu que leva a ela.
    /// Um <paramref name="dataContext"/> não nulo passa a ser o DataContext da página. Falso quando
    /// o container não tem a página.
    /// </summary>
    public bool Navigate(Type pageType, object? dataContext)
    {
        ArgumentNullException.ThrowIfNull(pageType);
        ApplyTemplate();
        if (_quadro is null || _servicos?.GetService(pageType) is not { } pagina)
        {
            return false;
        }

        if (dataContext is not null && pagina is FrameworkElement elemento)
        {
            elemento.DataContext = dataContext;
        }

        MarcarItem(pageType);
        if (ReferenceEquals(pagina, _paginaAtual))
        {
            return true;
        }

        if (!_quadro.Navigate(pagina))
        {
            return false;
        }

        _paginaAtual = pagina;
        return true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _menu = GetTemplateChild("PART_Menu") as ListBox;
        if (_menu is not null)
        {
            _menu.ItemsSource = _itens;
            _menu.SelectionChanged += (_, _) =>
            {
                if (!_sincronizandoMenu && _menu.SelectedItem is NavigationViewItem item)
                {
                    Navigate(item.TargetPageType);
                }
            };
        }

        _quadro = GetTemplateChild("PART_Quadro") as Frame;
        if (_quadro is not null)
        {
            // Só a página atual fica guardada: sem histórico, voltar (Alt+←) não tira o menu de
            // sincronia.
            _quadro.Navigated += (_, _) =>
            {
                while (_quadro.CanGoBack)
                {
                    _quadro.RemoveBackEntry();
                }
            };
        }
    }

    private void MarcarItem(Type pageType)
    {
        if (_menu is null)
        {
            return;
        }

        _sincronizandoMenu = true;
        try
        {
            _menu.SelectedItem = _itens.OfType<NavigationViewItem>().FirstOrDefault(i => i.TargetPageType == pageType);
        }
        finally
        {
            _sincronizandoMenu = false;
        }
    }
}

/// <summary>Item do menu lateral: ícone, texto e o tipo da página que ele abre.</summary>
public class NavigationViewItem : ListBoxItem
{
    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public NavigationViewItem(string content, SymbolRegular icon, Type targetPageType)
    {
        TargetPageType = targetPageType;
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        linha.Children.Add(new SymbolIcon(icon) { FontSize = 18, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        linha.Children.Add(new TextBlock { Text = content, VerticalAlignment = VerticalAlignment.Center });
        Content = linha;
    }

    internal Type TargetPageType { get; }
}
