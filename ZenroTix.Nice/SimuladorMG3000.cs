/*
 * Emulates an MG3000 controller on a loopback TCP port. An accept loop hands each connection to
 * its own reader task. That task resyncs on a 0x00 lead byte, cuts frames using the per-command
 * length table, and answers the frames that pass the checksum. The device table, the activation
 * log and the clock are shared by all connections, while each connection keeps its own
 * progressive-read queue. Replies and broadcast events all pass through one write gate, so frames
 * do not interleave on a stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroTix.Nice;

/// <summary>Simulador de MG3000 sobre TCP loopback, no protocolo de quadros do
/// equipamento, para testar integrações sem uma placa física.</summary>
public sealed class SimuladorMG3000 : IAsyncDisposable
{
    private readonly TcpListener _servidor;
    private readonly Task _aceitar;
    /// <summary>
    /// With port 0 the system picks a free port, so tests read the bound port here rather than the
    /// constructor argument.
    /// </summary>
    public int Porta => ((IPEndPoint)_servidor.LocalEndpoint).Port;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Static, so one gate serialises writes across every stream of every simulator instance.
    /// </summary>
    private static readonly SemaphoreSlim Escrita = new(1, 1);

    public Dictionary<(TipoDispositivo, uint Serial), DispositivoMG3000> Dispositivos { get; } = new();
    public List<(TipoDispositivo Tipo, int Receptor, int Id)> Acionamentos { get; } = new();
    private readonly List<NetworkStream> _clientes = [];
    /// <summary>
    /// Set at construction and by command 0x0B. It is a stored value that does not advance, so 0x0C
    /// returns the time last set.
    /// </summary>
    private DateTime _relogio = DateTime.Now;

    public SimuladorMG3000(int porta = 0)
    {
        _servidor = new TcpListener(IPAddress.Loopback, porta);
        _servidor.Start();
        _aceitar = Task.Run(AceitarAsync);
    }

    private async Task AceitarAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var cliente = await _servidor.AcceptTcpClientAsync(_cts.Token);
                var s = cliente.GetStream();
                lock (_clientes) _clientes.Add(s);
                // Not awaited: each connection runs on its own task with its own buffer, pending
                // list and progressive queue.
                _ = Task.Run(() => AtenderAsync(s));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    // Um byte 0x00 isolado durante a leitura progressiva pede o próximo dispositivo.
    private async Task AtenderAsync(NetworkStream s)
    {
        var buf = new byte[2048];
        var pendentes = new List<byte>();
        var leituraProgressiva = new Queue<DispositivoMG3000>();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var lidos = await s.ReadAsync(buf, _cts.Token);
                // Zero bytes means the peer closed the connection; the finally block then
                // unregisters and disposes the stream.
                if (lidos == 0) return;
                pendentes.AddRange(buf.AsSpan(0, lidos).ToArray());
                while (pendentes.Count > 0)
                {
                    // A lone 0x00 is honoured only when it is all that is buffered and a 0x46 read
                    // is in progress; otherwise it waits for more bytes like any partial frame.
                    if (pendentes.Count == 1 && pendentes[0] == 0 && leituraProgressiva.Count > 0)
                    {
                        pendentes.Clear();
                        await EnviarDispositivo(s, leituraProgressiva.Dequeue());
                        break;
                    }
                    if (pendentes.Count < 3) break;
                    var tam = TamanhoPergunta(pendentes[1]);
                    // Resync: a non-zero lead byte or an unknown command drops one byte and
                    // retries. For example, 0x55 0x00 0x07 plus a checksum discards 0x55 and then
                    // takes a 3-byte 0x07 frame.
                    if (tam == 0 || pendentes[0] != 0) { pendentes.RemoveAt(0); continue; }
                    if (pendentes.Count < tam) break;
                    var frame = pendentes.GetRange(0, tam).ToArray();
                    pendentes.RemoveRange(0, tam);
                    // A frame that fails the checksum is consumed with no reply.
                    if (Protocolo.ChecksumValido(frame))
                        await Responder(s, frame, leituraProgressiva);
                }
            }
        }
        catch (Exception) { }
        finally { lock (_clientes) _clientes.Remove(s); s.Dispose(); }
    }

    /// <summary>
    /// Total request length in bytes, counted from the 0x00 lead byte; 0 marks a command the reader
    /// cannot size.
    /// </summary>
    private static int TamanhoPergunta(byte cmd) => cmd switch
    {
        0x07 or 0x0C or 0x1D or 0x26 or 0x2B or 0x46 => 3,
        0x0B => 9,
        0x0D => 7,
        0x43 => 43,
        _ => 0
    };

    private async Task Responder(NetworkStream s, byte[] f,
        Queue<DispositivoMG3000> progressiva)
    {
        switch (f[1])
        {
            case 0x26:
                await Enviar(s, 0x00, 0x26, (byte)'G', (byte)'0', (byte)'0', (byte)'3', (byte)'s');
                break;

            case 0x0C:
                await Enviar(s, 0x00, 0x0C, Protocolo.ParaBcd(_relogio.Day),
                    Protocolo.ParaBcd(_relogio.Month), Protocolo.ParaBcd(_relogio.Year % 100),
                    Protocolo.ParaBcd(_relogio.Hour), Protocolo.ParaBcd(_relogio.Minute),
                    Protocolo.ParaBcd(_relogio.Second));
                break;

            case 0x0B:
                // Request bytes 2 to 7 are BCD day, month, two-digit year, hour, minute and
                // second. The year is added to 2000, so 0x24 gives 2024.
                _relogio = new DateTime(2000 + Protocolo.DeBcd(f[4]), Protocolo.DeBcd(f[3]),
                    Protocolo.DeBcd(f[2]), Protocolo.DeBcd(f[5]), Protocolo.DeBcd(f[6]),
                    Protocolo.DeBcd(f[7]));
                await Enviar(s, 0x00, 0x0B);
                break;

            case 0x0D:
                // The receptor arrives zero-based and is logged one-based. The log is appended
                // under a lock on the list itself.
                lock (Acionamentos) Acionamentos.Add(((TipoDispositivo)f[2], f[3] + 1, f[4]));
                // A flag of 1 also broadcasts a 16-byte event. Its byte 10 packs the type in the
                // high nibble and the raw receptor in the low nibble.
                if (f[5] == 1)
                {
                    await EmitirEventoAsync([0x60, 0x00, 0x00, 0x00, .. DataBcd(),
                        (byte)(f[2] << 4 | f[3]), 0, 0, 0, 0, 0]);
                }
                break;

            case 0x07:
                // The count goes big-endian in two bytes, e.g. 300 devices gives 0x01 0x2C.
                await Enviar(s, 0x00, 0x07, (byte)(Dispositivos.Count >> 8), (byte)Dispositivos.Count);
                break;

            case 0x1D:
                await Enviar(s, 0x00, 0x1D, 0x00);
                break;

            case 0x46:
                progressiva.Clear();
                // Snapshot of the table at request time, so later edits do not change this read.
                // Each later lone 0x00 pulls the next entry.
                foreach (var d in Dispositivos.Values) progressiva.Enqueue(d);
                if (progressiva.Count > 0) await EnviarDispositivo(s, progressiva.Dequeue());
                break;

            case 0x2B:
                progressiva.Clear();   // aborta a progressiva em curso
                break;

            case 0x43:
                // The device record starts after the lead, command and operation bytes. f[2]
                // selects 0x00 insert, 0x01 update, 0x03 read or 0x04 delete, and any other value
                // gets no reply.
                var dev = DispositivoMG3000.DeBytes(f.AsSpan(3, DispositivoMG3000.Tamanho));
                var chave = (dev.Tipo, Serial: dev.Serial);
                var existe = Dispositivos.TryGetValue(chave, out var antigo);
                switch (f[2])
                {
                    case 0x00 when existe: await Enviar(s, 0x00, 0x43, 0x00, (byte)RespostaDispositivo.JaCadastrado); break;
                    case 0x00: Dispositivos[chave] = dev; await Enviar(s, 0x00, 0x43, 0x00, (byte)RespostaDispositivo.Ok); break;
                    case 0x01 when !existe: await Enviar(s, 0x00, 0x43, 0x01, (byte)RespostaDispositivo.NaoEncontrado); break;
                    case 0x01: Dispositivos[chave] = dev; await Enviar(s, 0x00, 0x43, 0x01, (byte)RespostaDispositivo.Ok); break;
                    case 0x03 when !existe: await Enviar(s, 0x00, 0x43, 0x03, (byte)RespostaDispositivo.NaoEncontrado); break;
                    case 0x03: await Enviar(s, [0x00, 0x43, 0x03, (byte)RespostaDispositivo.Ok, .. antigo!.ParaBytes()]); break;
                    case 0x04: await Enviar(s, 0x00, 0x43, 0x04, Dispositivos.Remove(chave) ? (byte)RespostaDispositivo.Ok : (byte)RespostaDispositivo.NaoEncontrado); break;
                }
                break;
        }
    }

    /// <summary>
    /// The order is hour, minute, second, day, month, year, unlike the 0x0C reply. It uses the wall
    /// clock, not the settable clock.
    /// </summary>
    private IEnumerable<byte> DataBcd()
    {
        var agora = DateTime.Now;
        return
        [
            Protocolo.ParaBcd(agora.Hour), Protocolo.ParaBcd(agora.Minute),
            Protocolo.ParaBcd(agora.Second), Protocolo.ParaBcd(agora.Day),
            Protocolo.ParaBcd(agora.Month), Protocolo.ParaBcd(agora.Year % 100)
        ];
    }

    private static Task EnviarDispositivo(NetworkStream s, DispositivoMG3000 d)
        => Enviar(s, [0x00, 0x46, .. d.ParaBytes()]);

    private static async Task Enviar(NetworkStream s, params byte[] corpo)
    {
        await Escrita.WaitAsync();
        // Protocolo.Montar wraps the body into a frame before it is written.
        try { await s.WriteAsync(Protocolo.Montar(corpo)); }
        finally { Escrita.Release(); }
    }

    /// <summary>Simula um acesso a um receptor: envia aos clientes o evento 0x04
    /// com o dispositivo, o receptor e a data e hora atuais.</summary>
    public Task SimularAcessoAsync(DispositivoMG3000 d, int receptor = 1)
    {
        var evento = new byte[EventoMG3000.Tamanho];
        // Only a remote control carries serial bits 24 to 27 in byte 0; bytes 1 to 3 hold the low
        // 24 bits. Serial 0x1ABCDEF0 gives 0x0A 0xBC 0xDE 0xF0.
        evento[0] = d.Tipo == TipoDispositivo.ControleRemoto ? (byte)((d.Serial >>> 24) & 0x0F) : (byte)0;
        evento[1] = (byte)(d.Serial >> 16);
        evento[2] = (byte)(d.Serial >> 8);
        evento[3] = (byte)d.Serial;
        DataBcd().ToArray().CopyTo(evento, 4);
        // Type goes in the high nibble and the zero-based receptor in the low nibble: a Cartao (3)
        // at receptor 2 gives 0x31.
        evento[10] = (byte)(((byte)d.Tipo << 4) | (receptor - 1));
        (evento[11], evento[12]) = Protocolo.Unidade(d.Unidade);
        evento[13] = d.Bloco;
        return EmitirEventoAsync(evento);
    }

    /// <summary>Simula um dispositivo não gravado tocando num receptor: envia aos clientes
    /// a leitura 0x2A com o tipo, o serial, o contador e o aviso de bateria fraca.</summary>
    public async Task SimularNaoCadastradoAsync(TipoDispositivo tipo, uint serial, ushort contador = 0,
        bool bateriaFraca = false)
    {
        NetworkStream[] dest;
        // The list is copied under the lock so handlers can register or drop connections while
        // sends are awaited.
        lock (_clientes) dest = _clientes.ToArray();
        // The full 32-bit serial and the counter go big-endian, and low battery is bit 3 of the
        // last byte.
        foreach (var s in dest)
            await Enviar(s, 0x00, 0x2A, (byte)tipo, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8),
                (byte)serial, (byte)(contador >> 8), (byte)contador, (byte)(bateriaFraca ? 0x08 : 0x00));
    }

    /// <summary>Evento assíncrono (resposta 0x04) enviado a todos os clientes.
    /// O quadro sai em dois envios, os 7 primeiros bytes e o restante,
    /// separados por uma pausa curta.</summary>
    public async Task EmitirEventoAsync(byte[] evento16)
    {
        // The header 0x00 0x04 0x01 precedes the event bytes.
        var frame = Protocolo.Montar([0x00, 0x04, 0x01, .. evento16]);
        NetworkStream[] dest;
        lock (_clientes) dest = _clientes.ToArray();
        foreach (var s in dest)
        {
            // The gate is held across both writes and the pause, so no other frame lands between
            // the halves.
            await Escrita.WaitAsync();
            try
            {
                await s.WriteAsync(frame.AsMemory(0, 7));
                await Task.Delay(5);
                await s.WriteAsync(frame.AsMemory(7));
            }
            finally { Escrita.Release(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first, then stop the listener to unblock the pending accept, then dispose the
        // streams to end each reader.
        _cts.Cancel();
        _servidor.Stop();
        // The lock stays held while disposing, so each handler's finally block waits to remove its
        // stream until the enumeration ends.
        lock (_clientes) foreach (var c in _clientes) c.Dispose();
        // Exceptions from the accept loop are ignored during disposal.
        try { await _aceitar; } catch { }
    }
}
