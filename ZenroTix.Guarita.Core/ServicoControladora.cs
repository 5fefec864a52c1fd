using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>
/// Mantém a conexão com o MG-3000 viva, traduz os eventos em algo que a tela entende e, quando há API,
/// reconcilia os perfis de tempos em tempos.
/// É a controladora enxergada como o equipamento que ela é: pode cair, reconecta sozinha.
/// </summary>
public sealed partial class ServicoControladora : IAsyncDisposable
{
    private readonly Configuracao _cfg;
    private readonly ServicoPortaria _portaria;
    private readonly IntegracaoControladora? _integracao;
    private CancellationTokenSource? _cts;
    private Task? _laco;
    private ConexaoMG3000? _mg;

    /// <summary>Evento já traduzido para o que a tela precisa exibir.</summary>
    public event Action<EventoPortaria>? Evento;
    /// <summary>Dispara quando a conexão sobe ou cai.</summary>
    public event Action<bool>? ConexaoMudou;

    public bool Conectada => _mg?.Conectado == true;
    public string? Versao { get; private set; }
    public string? UltimoErro { get; private set; }

    /// <summary>Leituras cruas dos últimos 10 s, para dispensar repetições.</summary>
    private readonly List<(byte[] bruto, DateTime quando)> _recentes = new();

    public ServicoControladora(Configuracao cfg, ServicoPortaria portaria, IntegracaoControladora? integracao = null)
    {
        _cfg = cfg;
        _portaria = portaria;
        _integracao = integracao;
    }

    /// <summary>Marca perfis como desatualizados (entrou um morador, mudou um acesso): o próximo acerto aplica tudo.</summary>
    public void AgendarAplicacao()
    {
        // The semaphore holds at most one permit, so repeated calls collapse into a single
        // wake-up; a concurrent release that overflows is ignored.
        _aplicar = true;
        if (_acordar.CurrentCount == 0)
            try { _acordar.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Starts true so the first pass after connecting already applies the profiles.
    /// </summary>
    private volatile bool _aplicar = true;
    private readonly SemaphoreSlim _umaAplicacao = new(1, 1);
    private DateTime _ultimaConferencia = DateTime.MinValue;
    private readonly SemaphoreSlim _acordar = new(0, 1);

    // A aplicação dos perfis passa por aqui e não atropela uma já em andamento.
    public async Task<ResultadoAplicacao?> AplicarAgoraAsync(CancellationToken ct = default)
    {
        // Returns null when there is no integration or no connection.
        if (_integracao is null || !Conectada) return null;
        await _umaAplicacao.WaitAsync(ct);
        try
        {
            // Cleared before applying, so a request arriving mid-application sets it again and
            // gets its own pass.
            _aplicar = false;
            var r = await _integracao.AplicarAsync(_mg!, ct);
            UltimaAplicacao = r;
            Aplicado?.Invoke(r);
            return r;
        }
        finally { _umaAplicacao.Release(); }
    }

    // O Importar precisa da mesma exclusividade da aplicação dos perfis.
    public async Task<ResultadoImportacaoControladora> ImportarDispositivosAsync(
        bool criarUnidades = false, CancellationToken ct = default)
    {
        if (_integracao is null) throw new InvalidOperationException("Integração indisponível.");
        if (!Conectada) throw new InvalidOperationException("Controladora desconectada.");
        // Shares the same semaphore as the profile application, so an import and an application
        // never run together on the connection.
        await _umaAplicacao.WaitAsync(ct);
        try { return await _integracao.ImportarAsync(_mg!, criarUnidades, ct); }
        finally { _umaAplicacao.Release(); }
    }

    public ResultadoAplicacao? UltimaAplicacao { get; private set; }
    public event Action<DispositivoNaoCadastrado>? DispositivoLido;
    public event Action<ResultadoAplicacao>? Aplicado;

    public void Iniciar()
    {
        if (!_cfg.UsarControladora) return; // só stub: nada a conectar
        _cts = new CancellationTokenSource();
        _laco = Task.Run(() => ManterConectadaAsync(_cts.Token));
    }

    private async Task ManterConectadaAsync(CancellationToken ct)
    {
        var ultimoAcerto = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            if (!Conectada)
            {
                try
                {
                    // The previous connection is disposed before a new one replaces it. Handlers
                    // are attached before connecting, so no early event is missed. On failure the
                    // loop retries after the wait.
                    if (_mg is not null) await _mg.DisposeAsync();
                    _mg = new ConexaoMG3000(_cfg.IpControladora, _cfg.PortaControladora);
                    _mg.EventoRecebido += AoReceber;
                    _mg.DispositivoNaoCadastradoLido += d => DispositivoLido?.Invoke(d);
                    _mg.Desconectado += _ => ConexaoMudou?.Invoke(false);
                    await _mg.ConectarAsync(ct);
                    Versao = await _mg.LerVersaoAsync(ct);
                    UltimoErro = null;
                    ConexaoMudou?.Invoke(true);
                    Evento?.Invoke(new EventoPortaria(DateTime.Now, "Controladora conectada", $"Firmware {Versao}", false, null));
                    // MinValue forces a clock adjustment in this same pass.
                    ultimoAcerto = DateTime.MinValue; // acerta o relógio na subida
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { UltimoErro = ex.Message; ConexaoMudou?.Invoke(false); }
            }

            // Relógio: a controladora deriva com o tempo e desalinha as grades dos perfis.
            if (Conectada && DateTime.Now - ultimoAcerto > TimeSpan.FromHours(6))
            {
                // The time is recorded only on success, so a failed adjustment is retried on the
                // next tick.
                try { await _mg!.AjustarRelogioAsync(DateTime.Now, ct); ultimoAcerto = DateTime.Now; }
                catch (Exception ex) when (ex is not OperationCanceledException) { UltimoErro = ex.Message; }
            }

            // Reconciliação dos perfis: a cada 10 min (cadastro de morador não avisa ninguém) e na subida.
            if (Conectada && _integracao is not null
                && (_aplicar || DateTime.Now - _ultimaConferencia > TimeSpan.FromMinutes(10)))
            {
                // Set before the call: if it fails, retry waits 10 minutes unless AgendarAplicacao
                // sets the flag again.
                _ultimaConferencia = DateTime.Now;
                try { await AplicarAgoraAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { UltimoErro = ex.Message; }
            }
            // Espera o próximo tick; AgendarAplicacao acorda o laço.
            try { await _acordar.WaitAsync(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void AoReceber(EventoMG3000 e)
    {
        lock (_recentes)
        {
            var agora = DateTime.Now;
            // Old entries are pruned first, so a reading is only blocked by identical raw bytes
            // from the last 10 s.
            _recentes.RemoveAll(r => agora - r.quando > TimeSpan.FromSeconds(10));
            // Repetida dentro da janela: dispensada, não chega na tela.
            if (_recentes.Any(r => r.bruto.AsSpan().SequenceEqual(e.Bruto)))
                return;
            _recentes.Add((e.Bruto, agora));
        }
        // Raised outside the lock so handlers don't hold it.
        Evento?.Invoke(Traduzir(e));
    }

    public async Task AbrirAsync(BotaoPortao b)
    {
        if (!Conectada) throw new InvalidOperationException("Controladora desconectada.");
        await _mg!.AcionarSaidaAsync(b.TipoReceptor, b.Receptor, b.Saida, true);
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        // Errors from the ending loop are ignored so the connection still gets closed.
        try { if (_laco is not null) await _laco; } catch { }
        if (_mg is not null) await _mg.DisposeAsync();
    }
}
