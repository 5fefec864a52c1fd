/*
 * Starts the central server on a loopback port chosen by the OS and hands out logged-in sessions,
 * each in a new temp folder. Cleanups registered through AoFechar, sessions included, run in the
 * order they were added when the object is disposed. They run before the server is stopped and
 * disposed, so they can still reach it while closing. Static helpers return a free port where
 * nothing listens, poll a condition until a timeout, and create a block and a unit through the
 * records service.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ZenroTix.Guarita.Core;
using ZenroTix.Servidor;
using ZenroTix.Shared;

namespace ZenroTix.Tests;

/// <summary>O servidor stand-in numa porta livre do loopback, e pastas de guarita novas para cada sessão.</summary>
public sealed class Ambiente : IAsyncDisposable
{
    private readonly WebApplication _servidor;
    /// <summary>
    /// Cleanup callbacks, each awaited one at a time in the order they were added.
    /// </summary>
    private readonly List<Func<Task>> _fechar = new();
    public string Url { get; }

    private Ambiente(WebApplication servidor)
    {
        _servidor = servidor;
        // This is read after StartAsync, so the address carries the real port the OS picked for
        // the port-0 binding.
        Url = servidor.Urls.First();
    }

    public static async Task<Ambiente> IniciarAsync(DadosIniciais? dados = null)
    {
        var app = ServidorCentral.Criar(["--urls", "http://127.0.0.1:0"], dados);
        await app.StartAsync();
        return new Ambiente(app);
    }

    public static int PortaLivre()
    {
        // Binding to port 0 and stopping at once gives a port that is free now but not held, so
        // tests use it as an address where no server answers.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static string NovaPasta() => Path.Combine(Path.GetTempPath(), "zenrotix-testes", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The controller is enabled only when a port is given, and 9000 just fills the field
    /// otherwise. A one-second sync interval keeps background cycles quick.
    /// </summary>
    public Configuracao Config(int? portaControladora = null) => new()
    {
        ServidorUrl = Url,
        CodigoCondominio = "flores",
        UsarControladora = portaControladora is not null,
        IpControladora = "127.0.0.1",
        PortaControladora = portaControladora ?? 9000,
        SegundosEntreSincronizacoes = 1
    };

    public void AoFechar(Func<Task> fechar) => _fechar.Add(fechar);

    /// <summary>Uma sessão já logada (fechada junto com o ambiente).</summary>
    public async Task<Sessao> EntrarAsync(string? pasta = null, string login = "sindico", string senha = "sindico123",
        Configuracao? config = null)
    {
        var s = new Sessao(config ?? Config(), pasta ?? NovaPasta());
        AoFechar(() => s.DisposeAsync().AsTask());
        await s.EntrarAsync(login, senha);
        return s;
    }

    /// <summary>Bloco (com o mesmo código na controladora) e unidade, pelo cadastro.</summary>
    public static UnidadeDto CriarUnidade(Sessao s, string bloco = "A", string numero = "101")
    {
        var b = s.Cadastros.SalvarBloco(Guid.Empty, bloco, bloco);
        return s.Cadastros.SalvarUnidade(new UnidadeDto(Guid.Empty, b.Id, numero, null, null, null, null, null, true, default));
    }

    public static async Task EsperarAsync(Func<bool> condicao, string oQue, int segundos = 15)
    {
        // Checks the condition every 50 ms and checks it before the deadline, so a condition that
        // turns true at the last poll still passes.
        for (var fim = DateTime.UtcNow.AddSeconds(segundos); !condicao(); await Task.Delay(50))
            if (DateTime.UtcNow > fim) throw new TimeoutException("Esperando: " + oQue);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var fechar in _fechar) await fechar();
        await _servidor.StopAsync();
        await _servidor.DisposeAsync();
    }
}
