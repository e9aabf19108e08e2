using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Linq;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Campo de dinheiro do Emissor: os dígitos entram pela direita, sempre com 2 casas
/// (<c>1234</c> vira <c>12,34</c>). Digitar, apertar Backspace e colar passam pelo mesmo lugar.
///
/// <para>Uso: <c>m:MascaraMoeda.Ativa="True"</c> no TextBox.</para>
/// </summary>
public static class MascaraMoeda
{
    /// <summary>14 dígitos = até R$ 999.999.999.999,99. Passar disso é engano.</summary>
    private const int MaximoDigitos = 14;

    /// <summary>
    /// pt-BR uses a comma for decimals and a dot for thousands.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static readonly DependencyProperty AtivaProperty =
        DependencyProperty.RegisterAttached("Ativa", typeof(bool), typeof(MascaraMoeda),
            new PropertyMetadata(false, AoMudarAtiva));

    public static bool GetAtiva(DependencyObject o) => (bool)o.GetValue(AtivaProperty);
    public static void SetAtiva(DependencyObject o, bool v) => o.SetValue(AtivaProperty, v);

    private static void AoMudarAtiva(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attached to anything other than a TextBox, it does nothing.
        if (d is not TextBox tb)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            tb.PreviewTextInput += AoDigitar;
            tb.PreviewKeyDown += AoTeclar;
            DataObject.AddPastingHandler(tb, AoColar);
            // Input method composition is turned off, so each character arrives through
            // PreviewTextInput.
            InputMethod.SetIsInputMethodEnabled(tb, false);
            tb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
        }
        else
        {
            tb.PreviewTextInput -= AoDigitar;
            tb.PreviewKeyDown -= AoTeclar;
            // Turning it off does not restore the alignment or the input method setting.
            DataObject.RemovePastingHandler(tb, AoColar);
        }
    }

    /// <summary>Só os dígitos, sem os zeros à esquerda ("007,50" tem 3).</summary>
    internal static string Digitos(string texto) =>
        new string((texto ?? string.Empty).Where(char.IsAsciiDigit).ToArray()).TrimStart('0');

    /// <summary>0 dígito = "", 1 = "0,01", 123456789012 = "1.234.567.890,12".</summary>
    internal static string Formatar(string digitos)
    {
        // Only zeros, or an empty string, gives an empty field rather than "0,00".
        digitos = digitos.TrimStart('0');
        if (digitos.Length == 0)
        {
            return string.Empty;
        }

        if (digitos.Length > MaximoDigitos)
        {
            digitos = digitos[..MaximoDigitos];
        }

        // Example: "1234" / 100 = 12.34, shown as "12,34".
        decimal valor = decimal.Parse(digitos, CultureInfo.InvariantCulture) / 100m;
        return valor.ToString("N2", PtBr);
    }

    private static void Aplicar(TextBox tb, string digitos)
    {
        tb.Text = Formatar(digitos);
        tb.CaretIndex = tb.Text.Length; // o cursor vai parar na direita.
    }

    /// <summary>
    /// Os dígitos do campo, já descontando a seleção: com o campo todo selecionado
    /// (Ctrl+A ou ao focar), o que se digita substitui o valor em vez de somar aos dígitos.
    /// </summary>
    private static string Base(TextBox tb)
        => tb.SelectionLength > 0 && tb.SelectionLength >= tb.Text.Length ? string.Empty : Digitos(tb.Text);

    private static void AoDigitar(object sender, TextCompositionEventArgs e)
    {
        TextBox tb = (TextBox)sender;
        // All text input is consumed, so letters and signs never reach the box.
        e.Handled = true;
        string digitos = new(e.Text.Where(char.IsAsciiDigit).ToArray());
        if (digitos.Length == 0)
        {
            return;
        }

        // New digits go to the right. Typing 0 in an empty field leaves it empty, because Formatar
        // drops leading zeros.
        string atual = Base(tb) + digitos;
        // Past 14 significant digits the keystroke is ignored and the current value stays.
        if (atual.TrimStart('0').Length <= MaximoDigitos)
        {
            Aplicar(tb, atual);
        }
    }

    private static void AoTeclar(object sender, KeyEventArgs e)
    {
        TextBox tb = (TextBox)sender;
        switch (e.Key)
        {
            case Key.Back: // apaga o último dígito
            {
                string atual = Base(tb);
                // "12,34" becomes "1,23". With the whole text selected, the field is cleared.
                Aplicar(tb, atual.Length == 0 || tb.SelectionLength >= tb.Text.Length ? string.Empty : atual[..^1]);
                e.Handled = true;
                break;
            }
            case Key.Delete: // com seleção limpa o campo; sem seleção, apaga o último dígito
            {
                // Unlike Backspace, any selection, even a partial one, clears the whole field.
                Aplicar(tb, tb.SelectionLength > 0 ? string.Empty : Digitos(tb.Text) is { Length: > 0 } d ? d[..^1] : string.Empty);
                e.Handled = true;
                break;
            }
            case Key.Space: // não vira caractere solto no campo
                e.Handled = true;
                break;
        }
    }

    private static void AoColar(object sender, DataObjectPastingEventArgs e)
    {
        TextBox tb = (TextBox)sender;
        // Cancelled first, so raw pasted text never reaches the box, even when it is not
        // recognized.
        e.CancelCommand();
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string colado)
        {
            return;
        }

        // Dinheiro colado de um XML, de um e-mail ou de uma planilha vem em formatos mistos;
        // se não for reconhecido, o que foi colado é ignorado.
        // Like typing, a value past 14 digits (cents included) is ignored, so the conversion to
        // long cannot overflow.
        if (ConverterColado(colado) is { } valor && valor < 1_000_000_000_000m)
        {
            // Rounded to cents, half away from zero: 12.345 becomes 1235, shown as "12,35".
            Aplicar(tb, ((long)Math.Round(valor * 100, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Devolve o valor do texto colado em decimal, ou null se não for reconhecido.
    /// </summary>
    internal static decimal? ConverterColado(string texto)
    {
        // Example: "r$ 1.234,56" becomes "1.234,56".
        string t = texto.Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();

        // Any comma means the pt-BR format. Negative values give null.
        if (t.Contains(','))
        {
            // "1.234,56", o formato da casa: decimal com vírgula e separador de milhar.
            return decimal.TryParse(t, NumberStyles.Number, PtBr, out decimal v) && v >= 0 ? v : null;
        }

        // Dots with groups of three, or digits only, are read as whole reais: "1.234" is 1234.
        // "12.50" does not match here, so it falls through to the branch below.
        if (Regex.Match(t, @"^\d{1,3}(\.\d{3})*$|^\d+$").Success)
        {
            // "1.234" sem vírgula, o ponto é milhar; "1234" é só dígitos. Valor inteiro.
            // A run of digits too long for a decimal is not recognized.
            return decimal.TryParse(t.Replace(".", "", StringComparison.Ordinal), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal inteiro) ? inteiro : null;
        }

        // "1234.56", o ponto é decimal, não milhar.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor) && valor >= 0 ? valor : null;
    }
}
