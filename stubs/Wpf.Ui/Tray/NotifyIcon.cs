// Stands in for the WPF-UI library (Wpf.Ui.Tray): the icon in the notification area, made with
// Shell_NotifyIcon and a hidden window of its own that receives the icon's mouse messages. It takes
// no room in the layout; it shows Menu on a right click and TooltipText on hover.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wpf.Ui.Tray.Controls;

public class NotifyIcon : FrameworkElement, IDisposable
{
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4;
    private const int WmRButtonUp = 0x0205;
    // WM_APP + 1: mensagem com que o Windows avisa dos cliques no ícone.
    private const int MensagemDoIcone = 0x8001;
    private const int LadoIcone = 32;

    private static readonly int MensagemBarraCriada = RegisterWindowMessage("TaskbarCreated");

    private HwndSource? _janela;
    private IntPtr _hIcone;
    private ImageSource? _icone;
    private string _dica = string.Empty;
    private bool _registrado;
    private bool _descartado;

    public NotifyIcon()
    {
        Loaded += (_, _) => Registrar();
        Dispatcher.ShutdownStarted += (_, _) => Dispose();
    }

    /// <summary>Menu aberto com o clique direito no ícone.</summary>
    public ContextMenu? Menu { get; set; }

    public ImageSource? Icon
    {
        get => _icone;
        set
        {
            _icone = value;
            TrocarIcone();
            Atualizar(NimModify);
        }
    }

    /// <summary>Texto mostrado ao parar o mouse sobre o ícone (até 127 caracteres).</summary>
    public string TooltipText
    {
        get => _dica;
        set
        {
            _dica = value ?? string.Empty;
            Atualizar(NimModify);
        }
    }

    /// <summary>Tira o ícone da área de notificação e libera a janela oculta e o ícone.</summary>
    public void Dispose()
    {
        if (_descartado)
        {
            return;
        }

        _descartado = true;
        if (_registrado)
        {
            Atualizar(NimDelete);
            _registrado = false;
        }

        _janela?.Dispose();
        _janela = null;
        if (_hIcone != IntPtr.Zero)
        {
            DestroyIcon(_hIcone);
            _hIcone = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    private void Registrar()
    {
        if (_registrado || _descartado)
        {
            return;
        }

        _janela ??= CriarJanela();
        _registrado = Atualizar(NimAdd);
    }

    private HwndSource CriarJanela()
    {
        // Janela de nível superior sem estilo visível: recebe os cliques do ícone e o aviso de
        // barra de tarefas recriada (Explorer reiniciado), quando o ícone é posto de novo.
        var janela = new HwndSource(new HwndSourceParameters("NotifyIcon") { WindowStyle = 0, Width = 0, Height = 0 });
        janela.AddHook(Processar);
        return janela;
    }

    private IntPtr Processar(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == MensagemDoIcone)
        {
            if ((lParam.ToInt64() & 0xFFFF) == WmRButtonUp)
            {
                AbrirMenu();
            }

            handled = true;
        }
        else if (msg == MensagemBarraCriada && _registrado)
        {
            Atualizar(NimAdd);
        }

        return IntPtr.Zero;
    }

    private void AbrirMenu()
    {
        if (Menu is null || _janela is null)
        {
            return;
        }

        // Com a janela oculta em primeiro plano, o menu fecha ao clicar fora dele.
        SetForegroundWindow(_janela.Handle);
        Menu.Placement = PlacementMode.MousePoint;
        Menu.IsOpen = true;
        if (PresentationSource.FromVisual(Menu) is HwndSource popup)
        {
            SetForegroundWindow(popup.Handle);
        }
    }

    private bool Atualizar(uint comando)
    {
        if (_janela is null || (comando != NimAdd && !_registrado))
        {
            return false;
        }

        var dica = _dica.Length > 127 ? _dica[..127] : _dica;
        var dados = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _janela.Handle,
            uID = 1,
            uFlags = NifMessage | NifTip | (_hIcone != IntPtr.Zero ? NifIcon : 0),
            uCallbackMessage = MensagemDoIcone,
            hIcon = _hIcone,
            szTip = dica,
            szInfo = string.Empty,
            szInfoTitle = string.Empty
        };
        return Shell_NotifyIcon(comando, ref dados);
    }

    /// <summary>Desenha a imagem em 32×32 e faz dela um HICON com transparência.</summary>
    private void TrocarIcone()
    {
        var anterior = _hIcone;
        _hIcone = _icone is null ? IntPtr.Zero : CriarHIcone(_icone);
        if (anterior != IntPtr.Zero)
        {
            DestroyIcon(anterior);
        }
    }

    private static IntPtr CriarHIcone(ImageSource imagem)
    {
        var desenho = new DrawingVisual();
        using (var contexto = desenho.RenderOpen())
        {
            contexto.DrawImage(imagem, new Rect(0, 0, LadoIcone, LadoIcone));
        }

        var bitmap = new RenderTargetBitmap(LadoIcone, LadoIcone, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(desenho);
        // O ícone quer alfa não pré-multiplicado.
        var bgra = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[LadoIcone * LadoIcone * 4];
        bgra.CopyPixels(pixels, LadoIcone * 4, 0);

        // Máscara monocromática zerada (linhas de 32 bits): com alfa, só ele decide a transparência.
        var cor = CreateBitmap(LadoIcone, LadoIcone, 1, 32, pixels);
        var mascara = CreateBitmap(LadoIcone, LadoIcone, 1, 1, new byte[LadoIcone * LadoIcone / 8]);
        try
        {
            var info = new ICONINFO { fIcon = 1, hbmMask = mascara, hbmColor = cor };
            return CreateIconIndirect(ref info);
        }
        finally
        {
            DeleteObject(cor);
            DeleteObject(mascara);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public int fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO piconinfo);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, byte[] lpBits);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr ho);
}
