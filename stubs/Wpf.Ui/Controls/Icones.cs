// Stands in for the WPF-UI library: icon elements (a font glyph or an image) for buttons, the
// title bar, the menu and the notices.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Base dos ícones: um único elemento filho que herda fonte e cor do ícone.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(IconElement));

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconElement));

    private readonly FrameworkElement _filho;

    private protected IconElement(FrameworkElement filho)
    {
        _filho = filho;
        AddVisualChild(filho);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _filho;

    protected override Size MeasureOverride(Size availableSize)
    {
        _filho.Measure(availableSize);
        return _filho.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _filho.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

/// <summary>Glifo da fonte "Segoe Fluent Icons" (com a "Segoe MDL2 Assets" como reserva).</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(default(SymbolRegular), (d, _) => ((SymbolIcon)d).AtualizarGlifo()));

    /// <summary>
    /// This stub asks for the installed Segoe Fluent Icons font. WPF-UI's SymbolIcon draws from the
    /// Fluent System Icons font bundled with the library, so the same SymbolRegular value may show
    /// another picture here.
    /// </summary>
    internal static readonly FontFamily FonteIcones = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private readonly TextBlock _glifo;

    public SymbolIcon()
        : this(new TextBlock { FontFamily = FonteIcones, TextAlignment = TextAlignment.Center })
    {
    }

    public SymbolIcon(SymbolRegular symbol)
        : this()
    {
        Symbol = symbol;
    }

    private SymbolIcon(TextBlock glifo)
        : base(glifo)
    {
        _glifo = glifo;
        AtualizarGlifo();
    }

    /// <summary>
    /// This stub has no Filled property, which WPF-UI's SymbolIcon uses to switch to the filled
    /// glyph set.
    /// </summary>
    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void AtualizarGlifo() => _glifo.Text = char.ConvertFromUtf32((int)Symbol);
}

/// <summary>Ícone feito de uma imagem.</summary>
public class ImageIcon : IconElement
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(ImageIcon),
        new FrameworkPropertyMetadata(null, (d, e) => ((ImageIcon)d)._imagem.Source = (ImageSource?)e.NewValue));

    private readonly Image _imagem;

    public ImageIcon()
        : this(new Image { Stretch = Stretch.Uniform })
    {
    }

    private ImageIcon(Image imagem)
        : base(imagem)
    {
        _imagem = imagem;
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }
}
