// Stands in for the WPF-UI library: text and password fields with a placeholder, and the attached
// PlaceholderText that gives the same placeholder to WPF's own TextBox and PasswordBox.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Caixa de texto com texto de exemplo enquanto está vazia.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public string? PlaceholderText
    {
        get => ControlHelper.GetPlaceholderText(this);
        set => ControlHelper.SetPlaceholderText(this, value);
    }
}

/// <summary>
/// Caixa de senha com texto de exemplo. A caixa de senha do WPF é selada, então esta envolve uma
/// e repassa a ela a senha, o texto de exemplo e o foco; as teclas dela sobem como KeyDown desta.
/// </summary>
public class PasswordBox : System.Windows.Controls.ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _caixa = new();

    public PasswordBox()
    {
        Content = _caixa;
        IsTabStop = false;
        Focusable = true;
    }

    public string Password
    {
        get => _caixa.Password;
        set => _caixa.Password = value;
    }

    public string? PlaceholderText
    {
        get => ControlHelper.GetPlaceholderText(_caixa);
        set => ControlHelper.SetPlaceholderText(_caixa, value);
    }

    /// <summary>O foco recebido por esta caixa (Focus()) passa para a caixa de senha de dentro.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
        {
            _caixa.Focus();
        }
    }
}

/// <summary>Propriedades anexadas para campos de texto.</summary>
public static class ControlHelper
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.RegisterAttached(
        "PlaceholderText", typeof(string), typeof(ControlHelper), new PropertyMetadata(null, AoMudarPlaceholder));

    private static readonly DependencyProperty AdornoProperty = DependencyProperty.RegisterAttached(
        "Adorno", typeof(AdornoPlaceholder), typeof(ControlHelper));

    public static string? GetPlaceholderText(DependencyObject elemento) =>
        (string?)elemento.GetValue(PlaceholderTextProperty);

    public static void SetPlaceholderText(DependencyObject elemento, string? valor) =>
        elemento.SetValue(PlaceholderTextProperty, valor);

    /// <summary>
    /// Na primeira vez, liga ao campo um adorno que desenha o texto de exemplo enquanto o campo
    /// está vazio; o adorno entra e sai da camada junto com o campo (Loaded/Unloaded).
    /// </summary>
    private static void AoMudarPlaceholder(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.Control campo)
        {
            return;
        }

        if (campo.GetValue(AdornoProperty) is AdornoPlaceholder existente)
        {
            existente.InvalidateVisual();
            return;
        }

        var adorno = new AdornoPlaceholder(campo);
        campo.SetValue(AdornoProperty, adorno);
        campo.Loaded += (_, _) => adorno.Anexar();
        campo.Unloaded += (_, _) => adorno.Soltar();
        campo.IsVisibleChanged += (_, _) => adorno.InvalidateVisual();
        if (campo is System.Windows.Controls.TextBox texto)
        {
            texto.TextChanged += (_, _) => adorno.InvalidateVisual();
        }
        else if (campo is System.Windows.Controls.PasswordBox senha)
        {
            senha.PasswordChanged += (_, _) => adorno.InvalidateVisual();
        }

        if (campo.IsLoaded)
        {
            adorno.Anexar();
        }
    }

    /// <summary>Desenha o texto de exemplo, esmaecido, sobre o campo vazio.</summary>
    private sealed class AdornoPlaceholder : Adorner
    {
        private readonly System.Windows.Controls.Control _campo;
        private AdornerLayer? _camada;

        public AdornoPlaceholder(System.Windows.Controls.Control campo)
            : base(campo)
        {
            _campo = campo;
            IsHitTestVisible = false;
        }

        public void Anexar()
        {
            if (_camada is not null)
            {
                return;
            }

            _camada = AdornerLayer.GetAdornerLayer(_campo);
            _camada?.Add(this);
        }

        public void Soltar()
        {
            _camada?.Remove(this);
            _camada = null;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var texto = GetPlaceholderText(_campo);
            if (string.IsNullOrEmpty(texto) || !_campo.IsVisible || !Vazio())
            {
                return;
            }

            var borda = _campo.BorderThickness;
            var margem = _campo.Padding;
            var esquerda = borda.Left + margem.Left + 2;
            var formatado = new FormattedText(texto, CultureInfo.CurrentUICulture, _campo.FlowDirection,
                new Typeface(_campo.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                _campo.FontSize, _campo.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, ActualWidth - esquerda - borda.Right - margem.Right - 2),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };

            // Campo de várias linhas: o texto fica no alto; de uma linha: centrado na altura.
            var topo = _campo is System.Windows.Controls.TextBox { AcceptsReturn: true }
                ? borda.Top + margem.Top + 1
                : (ActualHeight - formatado.Height) / 2;

            drawingContext.PushOpacity(0.55);
            drawingContext.DrawText(formatado, new Point(esquerda, topo));
            drawingContext.Pop();
        }

        private bool Vazio()
        {
            switch (_campo)
            {
                case System.Windows.Controls.TextBox texto:
                    return texto.Text.Length == 0;
                case System.Windows.Controls.PasswordBox senha:
                    using (var segura = senha.SecurePassword)
                    {
                        return segura.Length == 0;
                    }

                default:
                    return false;
            }
        }
    }
}
