/*
 * Starts a compiled program from the stubs folder on a free loopback port and waits until it
 * accepts TCP connections. SefinFixture launches SefinNacional once for the "Sefin" collection
 * with a daily limit of 40 and points NFSE_NACIONAL_URL at it. Tests that change the variable must
 * put it back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EmissorNFSe.Tests.Apoio;

/// <summary>Um programa de stubs/ (já compilado pela solução) numa porta livre de 127.0.0.1.</summary>
public sealed class ServidorLocal : IDisposable
{
    private readonly Process _processo;
    public string Url { get; }

    public ServidorLocal(string projeto, params string[] argumentos)
    {
        int porta = PortaLivre();
        Url = $"http://127.0.0.1:{porta}";
        // Expects the Debug net10.0 build output under the solution root, so the program must
        // already be built.
        var dll = Path.Combine(Raiz(), "stubs", projeto, "bin", "Debug", "net10.0", projeto + ".dll");
        var inicio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--port", porta.ToString() }.Concat(argumentos)) inicio.ArgumentList.Add(a);
        _processo = Process.Start(inicio)!;
        // Both streams are read asynchronously and discarded so the child never blocks on a full
        // output pipe.
        _processo.OutputDataReceived += (_, _) => { };
        _processo.ErrorDataReceived += (_, _) => { };
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
        using var tcp = new TcpClient();
        // Polls every 100 ms. The exception filter lets the SocketException escape once 30 seconds
        // pass or the process has exited.
        for (var limite = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { tcp.Connect(IPAddress.Loopback, porta); break; }
            catch (SocketException) when (DateTime.UtcNow < limite && !_processo.HasExited) { }
        }
    }

    public static int PortaLivre()
    {
        // Port 0 makes the OS choose a free port; the listener is stopped so the caller can bind
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static string Raiz()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "EmissorNFSe.sln"))) d = d.Parent;
        return d.FullName;
    }

    public void Dispose()
    {
        // Kill(true) also ends the process's children. An InvalidOperationException from Kill or
        // WaitForExit is ignored.
        try { _processo.Kill(true); _processo.WaitForExit(5000); } catch (InvalidOperationException) { }
        _processo.Dispose();
    }
}

/// <summary>
/// O SEFIN/ADN substituto (stubs/SefinNacional) para todos os testes da coleção "Sefin";
/// NFSE_NACIONAL_URL aponta o cliente fiscal para ele.
/// </summary>
public sealed class SefinFixture : IDisposable
{
    public const int LimiteDiario = 40;
    public ServidorLocal Servidor { get; } = new("SefinNacional", "--limite-diario", LimiteDiario.ToString());

    public SefinFixture() => Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", Servidor.Url);

    public void Dispose() => Servidor.Dispose();
}

/// <summary>
/// xUnit runs the tests of one collection one at a time and shares a single SefinFixture among
/// them, which keeps the process-wide URL variable consistent.
/// </summary>
[CollectionDefinition("Sefin")]
public sealed class ColecaoSefin : ICollectionFixture<SefinFixture>;
