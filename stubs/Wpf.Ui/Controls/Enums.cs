// Stands in for the WPF-UI library: the enumerations the program uses.
namespace Wpf.Ui.Controls;

/// <summary>Aparência de um botão ou de um aviso.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
    Transparent,
    Success,
    Caution
}

/// <summary>Botão com que o diálogo foi fechado.</summary>
public enum ContentDialogResult
{
    /// <summary>Botão de fechar.</summary>
    None,
    Primary
}

/// <summary>
/// Fundo pedido para a janela. Aqui toda janela pinta o fundo sólido do tema; o tipo pedido
/// fica registrado na janela.
/// </summary>
public enum WindowBackdropType
{
    None,
    Mica
}

/// <summary>
/// Símbolos usados pelo programa. O valor de cada um é o ponto de código do glifo na fonte
/// "Segoe Fluent Icons" (os mesmos da "Segoe MDL2 Assets").
/// </summary>
public enum SymbolRegular
{
    Add24 = 0xE710,
    ArrowDownload24 = 0xE896,
    ArrowSwap24 = 0xE8AB,
    ArrowSync24 = 0xE895,
    Briefcase24 = 0xE821,
    Building24 = 0xE825,
    CheckmarkCircle24 = 0xE930,
    ClipboardPulse24 = 0xE9D9,
    Delete24 = 0xE74D,
    Dismiss24 = 0xE711,
    Document24 = 0xE8A5,
    DocumentAdd24 = 0xE7C3,
    DocumentArrowLeft24 = 0xE8B5,
    DocumentArrowRight24 = 0xE8E5,
    DocumentKey24 = 0xE72E,
    Edit24 = 0xE70F,
    FolderOpen24 = 0xE838,
    Globe24 = 0xE774,
    Mail24 = 0xE715,
    People24 = 0xE716,
    Print24 = 0xE749,
    Save24 = 0xE74E,
    Search24 = 0xE721,
    Send24 = 0xE724,
    Share24 = 0xE72D,
    Sparkle24 = 0xE945,
    Stack24 = 0xE81E,
    Warning24 = 0xE7BA
}
