/*
 * Keeps one TCP connection to a controller and turns its byte stream into typed replies and
 * events. ConectarAsync closes any earlier session, connects and starts LerAsync in the
 * background. LerAsync feeds each read to LeitorFrames and passes every complete frame to
 * Despachar. Command methods go through PerguntarAsync, which takes the one-command semaphore,
 * publishes a Pendente with a matching rule, writes the framed body, and waits until Despachar
 * completes it or TempoLimite passes. Frames that no pending request accepts are raised as events,
 * and a lost connection fails the waiting request.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroTix.Nice;

/// <summary>
/// Conexão com uma MG3000 (ou GOL1600EV) pela porta 9000.
///
/// A correlação entre pergunta e resposta é feita pelo opcode do corpo do frame.
/// </summary>
public sealed class ConexaoMG3000 : IAsyncDisposable
{
	private readonly string _host;
	private readonly int _porta;

	/// <summary>
	/// These four are set together by ConectarAsync and cleared together by FecharAsync; _cts
	/// cancels only the background read.
	/// </summary>
	private TcpClient? _tcp;
	private NetworkStream? _stream;
	private CancellationTokenSource? _cts;
	private Task? _leitura;

	/// <summary>
	/// The single request awaiting a reply, shared by the calling task and the read loop; null when
	/// nobody is waiting.
	/// </summary>
	private Pendente? _pendente;

	public event Action<EventoMG3000>? EventoRecebido;
	public event Action<DispositivoNaoCadastrado>? DispositivoNaoCadastradoLido;
	public event Action<Exception?>? Desconectado;

	// O socket continua "Connected" depois que a controladora fecha; a leitura de fundo é quem sabe.
	public bool Conectado => (_tcp?.Connected ?? false) && _leitura is { IsCompleted: false };

	/// <summary>
	/// Serializes writes and ownership of _pendente so at most one request waits at a time, because
	/// replies are matched only by their body bytes.
	/// </summary>
	private readonly SemaphoreSlim _umComandoPorVez = new(1, 1);
	private readonly LeitorFrames _leitor = new();

	/// <summary>
	/// Used by PerguntarAsync only; the bulk device read uses its own fixed five seconds.
	/// </summary>
	public TimeSpan TempoLimite { get; set; } = TimeSpan.FromSeconds(3);

	public ConexaoMG3000(string host = "192.168.0.10", int porta = 9000)
	{
		_host = host;
		_porta = porta;
	}

	public async Task ConectarAsync(CancellationToken ct = default)
	{
		// Cancels and awaits the old read loop before its fields are replaced.
		await FecharAsync();

		var tcp = new TcpClient { NoDelay = true };
		using (var limite = CancellationTokenSource.CreateLinkedTokenSource(ct))
		{
			// The connect is bounded by five seconds or the caller's token; on failure the client
			// is disposed and nothing is stored.
			limite.CancelAfter(TimeSpan.FromSeconds(5));
			try { await tcp.ConnectAsync(_host, _porta, limite.Token); }
			catch { tcp.Dispose(); throw; }
		}

		_tcp = tcp;
		_stream = tcp.GetStream();
		_cts = new CancellationTokenSource();
		// Started last because LerAsync dereferences _stream.
		_leitura = Task.Run(() => LerAsync(_cts.Token));
	}

	// ------------------------------------------------------------- leitura de fundo

	private async Task LerAsync(CancellationToken ct)
	{
		var buffer = new byte[2048];
		Exception? erro = null;
		try
		{
			while (!ct.IsCancellationRequested)
			{
				int lidos = await _stream!.ReadAsync(buffer, ct);
				if (lidos == 0) break; // a controladora fechou

				// The buffer is reused, so only the bytes just read are passed on; one read may
				// yield zero, one or several frames.
				foreach (var frame in _leitor.Adicionar(buffer.AsSpan(0, lidos)))
					Despachar(frame);
			}
		}
		catch (OperationCanceledException) { return; }
		catch (Exception e) { erro = e; }

		// Reached after a remote close or a read error, but not after cancellation from
		// FecharAsync, which returns early without raising Desconectado. Failing the pending
		// request spares its caller the full timeout.
		_pendente?.Resultado.TrySetException(new ErroMG3000("Conexão com a MG3000 perdida."));
		Desconectado?.Invoke(erro);
	}

	/// <summary>
	/// Decide o que vale dar aos assinantes. Se a pergunta em andamento reconhece o frame,
	/// ele é a resposta dela. Senão é um evento espontâneo — ou um controle desconhecido.
	/// </summary>
	private void Despachar(byte[] frame)
	{
		var pendente = _pendente;
		// The pending rule is checked first, so a frame with the outstanding command's opcode
		// becomes its reply, not an event.
		if (pendente is not null && pendente.Aceita(frame))
		{
			pendente.Resultado.TrySetResult(frame);
			return;
		}

		// Byte 1 is the opcode; each event kind keeps its payload at a different offset, and
		// unlisted opcodes are dropped.
		switch (frame[1])
		{
			case 0x04: EventoRecebido?.Invoke(EventoMG3000.DeBytes(frame.AsSpan(3, EventoMG3000.Tamanho))); break;
			case 0x28: EventoRecebido?.Invoke(EventoMG3000.DeBytes(frame.AsSpan(5, EventoMG3000.Tamanho))); break;
			case 0x21:
				// One frame carries several events packed back to back from offset 2.
				for (int o = 2; o + EventoMG3000.Tamanho < frame.Length; o += EventoMG3000.Tamanho)
					EventoRecebido?.Invoke(EventoMG3000.DeBytes(frame.AsSpan(o, EventoMG3000.Tamanho)));
				break;
			case 0x2E:
				// Serial is big-endian in bytes 4–7, e.g. 00 12 34 56 gives 0x00123456; this frame
				// has no counter or battery flag, so 0 and false are filled in.
				DispositivoNaoCadastradoLido?.Invoke(new DispositivoNaoCadastrado(
					(TipoDispositivo)frame[2],
					(uint)(frame[4] << 24 | frame[5] << 16 | frame[6] << 8 | frame[7]),
					0, false));
				break;
			case 0x2A:
				// Serial in bytes 3–6, counter big-endian in bytes 7–8, low battery from bit 0x08
				// of byte 9.
				DispositivoNaoCadastradoLido?.Invoke(new DispositivoNaoCadastrado(
					(TipoDispositivo)frame[2],
					(uint)(frame[3] << 24 | frame[4] << 16 | frame[5] << 8 | frame[6]),
					(ushort)(frame[7] << 8 | frame[8]),
					(frame[9] & 0x08) != 0));
				break;
		}
	}

	// ------------------------------------------------------------------- envio

	private async Task<byte[]> PerguntarAsync(byte[] corpo, Func<byte[], bool>? aceita = null,
		CancellationToken ct = default)
	{
		if (_stream is null || !Conectado)
			throw new ErroMG3000("MG3000 não conectada.");

		byte cmd = corpo[1];
		// By default a reply is any frame whose opcode equals the command's.
		aceita ??= f => f[1] == cmd;

		await _umComandoPorVez.WaitAsync(ct);
		try
		{
			// Continuations run asynchronously so the caller does not resume inside Despachar on
			// the read loop and stall reading.
			var pend = new Pendente(aceita, new TaskCompletionSource<byte[]>(
				TaskCreationOptions.RunContinuationsAsynchronously));
			// Published before the write so that a fast reply cannot arrive before anyone is
			// waiting.
			_pendente = pend;

			await _stream.WriteAsync(Protocolo.Montar(corpo), ct);

			using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
			limite.CancelAfter(TempoLimite);
			try
			{
				// Only the timeout becomes ErroMG3000; cancellation by the caller's own token
				// propagates as OperationCanceledException.
				return await pend.Resultado.Task.WaitAsync(limite.Token);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				throw new ErroMG3000($"A MG3000 não respondeu ao comando 0x{cmd:X2}.");
			}
		}
		finally
		{
			// Cleared even on failure, so a late reply is dispatched by opcode instead of
			// completing a finished request.
			_pendente = null;
			_umComandoPorVez.Release();
		}
	}

	/// <summary>
	/// No reply is awaited, but the semaphore still keeps these bytes from interleaving with
	/// another command.
	/// </summary>
	private async Task EnviarSemRespostaAsync(byte[] corpo, CancellationToken ct = default)
	{
		if (_stream is null || !Conectado)
			throw new ErroMG3000("MG3000 não conectada.");

		await _umComandoPorVez.WaitAsync(ct);
		try { await _stream.WriteAsync(Protocolo.Montar(corpo), ct); }
		finally { _umComandoPorVez.Release(); }
	}

	// ----------------------------------------------------------------- comandos

	public async Task<string> LerVersaoAsync(CancellationToken ct = default)
	{
		var c = await PerguntarAsync([0x00, 0x26], ct: ct);
		// Five bytes from offset 2 are read as characters, joined with a dot after the first.
		return $"{(char)c[2]}.{(char)c[3]}{(char)c[4]}{(char)c[5]}{(char)c[6]}"; // "A.V100"
	}

	public async Task<DateTime> LerRelogioAsync(CancellationToken ct = default)
	{
		var c = await PerguntarAsync([0x00, 0x0C], ct: ct);
		// Bytes 2–7 are BCD day, month, two-digit year, hour, minute and second; a year byte 0x31
		// becomes 31 and then 2031.
		return new DateTime(
			2000 + Protocolo.DeBcd(c[4]), Protocolo.DeBcd(c[3]), Protocolo.DeBcd(c[2]),
			Protocolo.DeBcd(c[5]), Protocolo.DeBcd(c[6]), Protocolo.DeBcd(c[7]),
			DateTimeKind.Local);
	}

	/// <summary>
	/// Writes the same field order; only Year % 100 is sent, so reading it back always yields a
	/// year from 2000 to 2099.
	/// </summary>
	public Task AjustarRelogioAsync(DateTime quando, CancellationToken ct = default) =>
		PerguntarAsync([0x00, 0x0B,
			Protocolo.ParaBcd(quando.Day), Protocolo.ParaBcd(quando.Month),
			Protocolo.ParaBcd(quando.Year % 100),
			Protocolo.ParaBcd(quando.Hour), Protocolo.ParaBcd(quando.Minute), Protocolo.ParaBcd(quando.Second)],
			ct: ct);

	/// <summary>Aciona uma saída de um receptor. Não há resposta.</summary>
	public Task AcionarSaidaAsync(TipoDispositivo tipoReceptor, int receptor, int saida,
		bool gerarEvento = true, CancellationToken ct = default)
	{
		// Receptor goes out zero-based (1 becomes 0), while the output number is sent unchanged.
		if (receptor is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(receptor), "Receptor deve ser de 1 a 8.");
		if (saida is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(saida), "Saída deve ser de 1 a 4.");
		return EnviarSemRespostaAsync(
			[0x00, 0x0D, (byte)tipoReceptor, (byte)(receptor - 1), (byte)saida, (byte)(gerarEvento ? 1 : 0)],
			ct);
	}

	/// <summary>Quantos dispositivos cadastrados a controladora tem.</summary>
	public async Task<int> LerQuantidadeDispositivosAsync(CancellationToken ct = default)
	{
		var c = await PerguntarAsync([0x00, 0x07], ct: ct);
		// Big-endian 16-bit count: bytes 0x01 0x2C give 300.
		return (c[2] << 8) | c[3];
	}

	private async Task<byte[]> ComandoDispositivoAsync(byte opcao, DispositivoMG3000 d, CancellationToken ct)
	{
		// Fixed 42-byte body with the device data from offset 3; replies must echo both the opcode
		// and the option byte.
		var corpo = new byte[42];
		corpo[0] = 0x00;
		corpo[1] = 0x43;
		corpo[2] = opcao;
		d.ParaBytes().CopyTo(corpo, 3);

		return await PerguntarAsync(corpo, f => f[1] == 0x43 && f[2] == opcao, ct);
	}

	public async Task<RespostaDispositivo> CadastrarAsync(DispositivoMG3000 d, CancellationToken ct = default)
	{
		var c = await ComandoDispositivoAsync(0x00, d, ct);
		return (RespostaDispositivo)c[3];
	}

	public async Task<RespostaDispositivo> EditarAsync(DispositivoMG3000 d, CancellationToken ct = default)
	{
		var c = await ComandoDispositivoAsync(0x01, d, ct);
		return (RespostaDispositivo)c[3];
	}

	public async Task<RespostaDispositivo> ApagarAsync(DispositivoMG3000 d, CancellationToken ct = default)
	{
		var c = await ComandoDispositivoAsync(0x04, d, ct);
		return (RespostaDispositivo)c[3];
	}

	public async Task<DispositivoMG3000?> LerDispositivoAsync(TipoDispositivo tipo, uint serial,
		CancellationToken ct = default)
	{
		var c = await ComandoDispositivoAsync(0x03, new DispositivoMG3000 { Tipo = tipo, Serial = serial }, ct);
		// A device is returned only for an Ok status in a 44-byte frame; anything else yields
		// null.
		return c[3] == (byte)RespostaDispositivo.Ok && c.Length == 44 ? DispositivoMG3000.DeBytes(c.AsSpan(4, DispositivoMG3000.Tamanho)) : null;
	}

	/// <summary>
	/// Grava um cadastro como o software da Nice faz: tenta inserir e, se o dispositivo já
	/// existe, atualiza. Resolve pelo protocolo, sem apagar antes.
	/// </summary>
	public async Task<RespostaDispositivo> GravarAsync(DispositivoMG3000 d, CancellationToken ct = default)
	{
		var resp = await CadastrarAsync(d, ct);
		// Only JaCadastrado triggers an edit; every other status, success or failure, is returned
		// as is.
		return resp == RespostaDispositivo.JaCadastrado ? await EditarAsync(d, ct) : resp;
	}

	/// <summary>
	/// Lê todos os dispositivos cadastrados. O protocolo devolve um dispositivo de cada vez:
	/// envia 0x46 e, para cada dispositivo seguinte, um byte zero. No fim, 0x2B encerra.
	/// </summary>
	public async Task<List<DispositivoMG3000>> LerTodosDispositivosAsync(CancellationToken ct = default)
	{
		int total = await LerQuantidadeDispositivosAsync(ct);
		var lista = new List<DispositivoMG3000>(total);
		if (total == 0) return lista;

		// The count was read by a separate command; the semaphore is then held across the whole
		// sequence so no other command breaks into it.
		await _umComandoPorVez.WaitAsync(ct);
		try
		{
			for (int i = 0; i < total; i++)
			{
				var pend = new Pendente(
					f => f[1] == 0x46,
					new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously));
				_pendente = pend;

				// Only the first request is framed; each later one is a single raw zero byte.
				await _stream!.WriteAsync(i == 0
					? Protocolo.Montar([0x00, 0x46])
					: new byte[1], ct);

				using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
				limite.CancelAfter(TimeSpan.FromSeconds(5));
				byte[] frame;
				try { frame = await pend.Resultado.Task.WaitAsync(limite.Token); }
				catch (OperationCanceledException) when (!ct.IsCancellationRequested)
				{
					throw new ErroMG3000($"A MG3000 parou de responder na leitura ({i} de {total}).");
				}

				// Each reply holds one device starting at offset 2.
				lista.Add(DispositivoMG3000.DeBytes(frame.AsSpan(2, DispositivoMG3000.Tamanho)));
			}

			// The framed closing command is sent without awaiting a reply.
			await _stream!.WriteAsync(Protocolo.Montar([0x00, 0x2B]), ct);
		}
		finally
		{
			_pendente = null;
			_umComandoPorVez.Release();
		}

		return lista;
	}

	public async Task<bool> AtualizarReceptoresAsync(CancellationToken ct = default)
	{
		var c = await PerguntarAsync([0x00, 0x1D], ct: ct);
		return c[2] == 0;
	}

	private async Task FecharAsync()
	{
		// Waits for the read loop to end and ignores its exceptions before disposing the stream
		// and client; with nothing open it does nothing.
		if (_cts is not null)
		{
			_cts.Cancel();
			try { if (_leitura is not null) await _leitura; } catch { /* fechando mesmo */ }
			_cts.Dispose();
			_cts = null;
		}
		_stream?.Dispose();
		_tcp?.Dispose();
		_stream = null;
		_tcp = null;
	}

	public async ValueTask DisposeAsync() => await FecharAsync();

	/// <summary>
	/// Pairs the rule that recognizes a reply with the completion source its caller awaits.
	/// </summary>
	private sealed record Pendente(Func<byte[], bool> Aceita, TaskCompletionSource<byte[]> Resultado);
}
