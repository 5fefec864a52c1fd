using System.Text.Json;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>
/// Estado da sincronização pra exibir no rodapé do app.
/// </summary>
public record StatusSincronizacao(bool Online, int Pendentes, DateTime? UltimaSincronizacao, string? Mensagem);

/// <summary>
/// Sincronizador em segundo plano: envia o que está na fila e baixa o que mudou; a cada ciclo. Acorda
/// na hora quando algo é gravado (<see cref="Acordar"/>).
/// </summary>
public sealed class Sincronizador : IAsyncDisposable
{
    private const string ChaveCursor = "cursor_sync";

    private readonly BancoLocal _banco;
    private readonly ApiCliente _api;
    private readonly FotosLocais? _fotos;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// One sync at a time, whether it comes from the loop or from a direct SincronizarAgoraAsync
    /// call.
    /// </summary>
    private readonly SemaphoreSlim _umaPorVez = new(1, 1);
    /// <summary>
    /// The maximum count is 1, so many Acordar calls collapse into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _acordar = new(0, 1);
    private Task? _laco;

    public event Action<StatusSincronizacao>? StatusMudou;
    public event Action? DadosMudaram;
    /// <summary>Erros que o servidor devolveu gravando o que o app mandou — não some no meio do caminho.</summary>
    public List<string> ErrosRecentes { get; } = [];
    public StatusSincronizacao Status { get; private set; } = new(false, 0, null, null);

    public Sincronizador(BancoLocal banco, ApiCliente api, FotosLocais? fotos = null)
    {
        _banco = banco;
        _api = api;
        _fotos = fotos;
    }

    /// <summary>"Agora" ajustado pra bater com o relógio do servidor. Nunca volta atrás: a diferença
    /// vem da data das respostas, em segundos inteiros, e uma alteração não pode sair mais velha que a anterior.</summary>
    public DateTime Agora
    {
        get
        {
            lock (_travaAgora)
            {
                // If the adjustment moves the clock back, e.g. last 10:00:05 and now computed
                // 10:00:03, the result is 10:00:05 plus one tick.
                var agora = DateTime.UtcNow + _api.DiferencaRelogio;
                return _ultimoAgora = agora > _ultimoAgora ? agora : _ultimoAgora.AddTicks(1);
            }
        }
    }

    private readonly object _travaAgora = new();
    private DateTime _ultimoAgora;

    public void Iniciar(TimeSpan intervalo)
    {
        _cts = new CancellationTokenSource();
        // Each pass syncs right away, then waits for the interval or an Acordar. Either outcome
        // starts another pass, and only cancellation ends the loop.
        _laco = Task.Run(async () =>
          {
              while (!_cts.IsCancellationRequested)
              {
                  await SincronizarAgoraAsync(_cts.Token);
                  try { await _acordar.WaitAsync(intervalo, _cts.Token); }
                  catch (OperationCanceledException) { break; }
              }
          });
    }

    /// <summary>
    /// Acorda o ciclo na hora pra sincronizar o que acabou de cair na fila.
    /// Acumula no máximo um aviso - se vários chegam juntos, dispara um só.
    /// </summary>
    public void Acordar()
    {
        // The count check avoids most exceptions. The catch covers two callers releasing at the
        // same moment.
        if (_acordar.CurrentCount == 0)
        {
            try { _acordar.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Envia o que tem na fila (lote por lote) e baixa o que mudou no servidor.
    /// </summary>
    public async Task SincronizarAgoraAsync(CancellationToken ct = default)
    {
        await _umaPorVez.WaitAsync(ct);
        try
        {
            // A foto sobe à parte (binário), o resto do pacote é só texto.
            if (_fotos is not null) await _fotos.EnviarPendentesAsync(ct);
            // The queue is uploaded before the download within the same pass.
            await EnviarFilaAsync(ct);
            var mudou = await BaixarAsync(ct);
            AtualizarStatus(true, null);
            // This is raised only when the download actually saved something.
            if (mudou) DadosMudaram?.Invoke();
        }
        catch (SemConexao ex)
        {
            AtualizarStatus(false, ex.Message);
        }
        catch (ErroServidor ex)
        {
            AtualizarStatus(false, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // desligando o app; deixa como está.
        }
        catch (Exception ex)
        {
            // Falha aqui mesmo (banco local, item da fila que não se lê): o ciclo segue e o status mostra.
            AtualizarStatus(false, ex.Message);
        }
        finally
        {
            _umaPorVez.Release();
        }
    }

    private void AtualizarStatus(bool online, string? msg)
    {
        // The pending count covers both queued records and unsent photos. The last sync time moves
        // only on success.
        Status = new StatusSincronizacao(online,
          _banco.TamanhoFila() + _banco.FotosPendentes().Count,
          online ? DateTime.Now : Status.UltimaSincronizacao,
          msg);
        StatusMudou?.Invoke(Status);
    }

    private async Task EnviarFilaAsync(CancellationToken ct)
    {
        List<BancoLocal.ItemFila> itens;
        do
        {
            // The queue is read in batches of 1000, and a full batch means there may be more. For
            // example, 2500 items go as 1000, 1000 and 500.
            itens = _banco.LerFila(1000);
            if (itens.Count == 0) break;

            var pacote = new PacoteSync();
            // A new synced type needs its case here, or it is not sent.
            foreach (var i in itens)
                switch (i.Tipo)
                {
                    case "BlocoDto": pacote.Blocos.Add(Ler<BlocoDto>(i)); break;
                    case "UnidadeDto": pacote.Unidades.Add(Ler<UnidadeDto>(i)); break;
                    case "MoradorDto": pacote.Moradores.Add(Ler<MoradorDto>(i)); break;
                    case "VeiculoDto": pacote.Veiculos.Add(Ler<VeiculoDto>(i)); break;
                    case "VisitanteDto": pacote.Visitantes.Add(Ler<VisitanteDto>(i)); break;
                    case "AcessoVisitanteDto": pacote.AcessosVisitantes.Add(Ler<AcessoVisitanteDto>(i)); break;
                    case "DomesticoDto": pacote.Domesticos.Add(Ler<DomesticoDto>(i)); break;
                    case "AcessoDomesticoDto": pacote.AcessosDomesticos.Add(Ler<AcessoDomesticoDto>(i)); break;
                    case "CorrespondenciaDto": pacote.Correspondencias.Add(Ler<CorrespondenciaDto>(i)); break;
                    case "DispositivoAcessoDto": pacote.Dispositivos.Add(Ler<DispositivoAcessoDto>(i)); break;
                }

            var resposta = await _api.EnviarPacoteAsync(pacote, ct);
            // Items leave the queue only after the server answers. If the send throws, they stay
            // for the next pass. Per-item server errors do not keep items queued; they go to
            // ErrosRecentes.
            _banco.RemoverDaFila(itens.Select(i => i.Seq));
            if (resposta.Erros.Count > 0)
                lock (ErrosRecentes)
                {
                    ErrosRecentes.AddRange(resposta.Erros.Select(e => $"{DateTime.Now:dd/MM HH:mm} {e}"));
                    // Only the last 100 error messages are kept.
                    if (ErrosRecentes.Count > 100) ErrosRecentes.RemoveRange(0, ErrosRecentes.Count - 100);
                }
        }
        while (itens.Count >= 1000);
    }

    private static T Ler<T>(BancoLocal.ItemFila i) => JsonSerializer.Deserialize<T>(i.Json, BancoLocal.Json)!;

    private async Task<bool> BaixarAsync(CancellationToken ct)
    {
        // The cursor is stored in round-trip "O" format. A missing or unreadable value is passed
        // as null.
        DateTime? desde = DateTime.TryParse(_banco.LerMeta(ChaveCursor), null,
          System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

        var resposta = await _api.BaixarAsync(desde, ct);
        var pacote = resposta.Alteracoes;

        bool mudou = false;
        void Aplicar<T>(List<T> lista) where T : ISincronizavel
        {
            foreach (var item in lista) mudou |= _banco.Salvar(item);
        }

        // The lists are applied parent before child: blocks, units, people and vehicles, then
        // accesses, mail and devices.
        Aplicar(pacote.Blocos); Aplicar(pacote.Unidades); Aplicar(pacote.Moradores);
        Aplicar(pacote.Veiculos); Aplicar(pacote.Visitantes); Aplicar(pacote.Domesticos);
        Aplicar(pacote.AcessosVisitantes); Aplicar(pacote.AcessosDomesticos);
        Aplicar(pacote.Correspondencias); Aplicar(pacote.Dispositivos);

        // The cursor is saved only after everything is applied, so a failure midway repeats the
        // download from the old cursor.
        _banco.GravarMeta(ChaveCursor, resposta.Cursor.ToUniversalTime().ToString("O"));
        return mudou;
    }

    public async ValueTask DisposeAsync()
    {
        // If Iniciar never ran, there is no loop to stop.
        if (_cts is null) return;
        _cts.Cancel();
        // The loop ends by cancellation, and whatever it throws while stopping is ignored.
        try { if (_laco is not null) await _laco; }
        catch { /* cancelado */ }
        _cts.Dispose();
    }
}
