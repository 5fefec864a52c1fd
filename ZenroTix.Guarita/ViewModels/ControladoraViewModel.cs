/*
 * Runs the controller page and holds small view-model helpers used by the guard screens. The
 * constructor subscribes to the controller service's Aplicado event, so every apply result is
 * shown and the page reloaded. Recarregar builds the connection line from the live controller
 * state and the configured address, then reads the pending count. The send and import commands set
 * Ocupado while they run, report through Ok or Falha, and reload on success. Alongside sit
 * time-formatting helpers, a gate-button view model and a read-only wrapper over a portaria event.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

public partial class ControladoraViewModel : PaginaViewModel
{
    private readonly Sessao _s;
    public ControladoraViewModel(Sessao s)
    {
        _s = s;
        // The event can fire off the UI thread, so the handler is posted to the dispatcher before
        // it touches bound properties.
        s.Controladora.Aplicado += r => Avalonia.Threading.Dispatcher.UIThread.Post(() => { MostrarAplicacao(r); Recarregar(); });
    }
    public override string Titulo => "Controladora";
    public override string Icone => "\uF1B9";

    [ObservableProperty] private string _situacao = "";
    [ObservableProperty] private int _pendentes;
    [ObservableProperty] private string _ultimoEnvio = "Ainda não enviou nesta sessão.";
    [ObservableProperty] private string _avisos = "";
    [ObservableProperty] private string _resultadoImportacao = "";
    [ObservableProperty] private bool _criarUnidades;
    [ObservableProperty] private bool _ocupado;

    public override void Recarregar()
    {
        var ctrl = _s.Controladora;
        Situacao = ctrl.Conectada
            ? $"Conectada em {_s.Config.IpControladora}:{_s.Config.PortaControladora}" + (ctrl.Versao != null ? $" • firmware {ctrl.Versao}" : "")
            : $"Desconectada ({_s.Config.IpControladora}:{_s.Config.PortaControladora})" + (ctrl.UltimoErro != null ? " • " + ctrl.UltimoErro : "");
        Pendentes = _s.Integracao.Pendentes();
        // Shows the last result only if an apply has happened; otherwise UltimoEnvio keeps its
        // initial text.
        if (ctrl.UltimaAplicacao is { } ult) MostrarAplicacao(ult);
    }

    private void MostrarAplicacao(ResultadoAplicacao r)
    {
        // The timestamp is the moment of display, so a call from Recarregar shows the reload time,
        // not the apply time.
        UltimoEnvio = $"{DateTime.Now:HH:mm:ss} • {r.Gravados} gravado(s), {r.Apagados} apagado(s), {r.Falhas} falha(s)";
        // At most the first 20 warnings are listed, one per line.
        Avisos = r.Avisos.Count == 0 ? "Nenhum" : string.Join("\n", System.Linq.Enumerable.Take(r.Avisos, 20));
    }

    [RelayCommand]
    private async Task EnviarAsync()
    {
        Ocupado = true;
        try
        {
            var r = await _s.Controladora.AplicarAgoraAsync();
            // A null result is treated as a disconnected controller rather than as an empty apply.
            if (r == null) Falha("Controladora desconectada.");
            else { MostrarAplicacao(r); Ok("Cadastro conferido com a controladora."); }
            Recarregar();
        }
        catch (Exception e) { Falha(e.Message); }
        finally { Ocupado = false; }
    }

    [RelayCommand]
    private async Task ImportarAsync()
    {
        Ocupado = true;
        // Posted before the await so the message is visible during the slow read.
        Ok("Lendo os dispositivos da controladora... isso pode levar alguns segundos.");
        try
        {
            var r = await _s.Controladora.ImportarDispositivosAsync(CriarUnidades);
            // Lists at most 40 names; with 45, 40 lines appear followed by "... e mais 5".
            var naoImportados = r.SemUnidade.Count == 0 ? ""
                : $"\n\nNão importados porque a unidade não existe no sistema ({r.SemUnidade.Count}):\n"
                  + string.Join("\n", System.Linq.Enumerable.Take(r.SemUnidade, 40))
                  + (r.SemUnidade.Count > 40 ? $"\n... e mais {r.SemUnidade.Count - 40}" : "");
            // The block count is shown only when some unit was created.
            var criados = r.UnidadesCriadas > 0
                ? $" • unidades criadas: {r.UnidadesCriadas}" + (r.BlocosCriados > 0 ? $" • blocos criados: {r.BlocosCriados}" : "")
                : "";
            ResultadoImportacao =
                $"Lidos: {r.Lidos} • novos no sistema: {r.Novos} • já existiam: {r.JaExistiam} • veículos criados: {r.VeiculosCriados}{criados}{naoImportados}";
            Ok("Importação concluída.");
            Recarregar();
        }
        catch (Exception e) { Falha(e.Message); }
        finally { Ocupado = false; }
    }
}

/// <summary>Ferramentas de formatação compartilhadas.</summary>
internal static class Formato
{
    public static string Hora(DateTime utc) => utc.ToLocalTime().ToString("HH:mm");
    public static string DataHora(DateTime utc)
    {
        var l = utc.ToLocalTime();
        // "hoje" is used only when the local date is today's; otherwise day and month are shown,
        // e.g. "03/07 14:20".
        return l.Date == DateTime.Today ? $"hoje {l:HH:mm}" : l.ToString("dd/MM HH:mm");
    }
    public static string Tempo(DateTime utc)
    {
        // Example: 90 minutes ago gives TotalHours 1.5, so "há 1 h 30 min"; 30 seconds gives
        // "agora".
        var d = DateTime.UtcNow - utc;
        if (d.TotalMinutes < 1) return "agora";
        if (d.TotalHours < 1) return $"há {(int)d.TotalMinutes} min";
        if (d.TotalDays < 1) return $"há {(int)d.TotalHours} h {d.Minutes} min";
        return $"há {(int)d.TotalDays} dia(s)";
    }
}

/// <summary>Um botão de comando do portão.</summary>
public partial class BotaoPortaoViewModel : ObservableObject
{
    private readonly ServicoControladora _c;
    private readonly Action<string, bool> _avisar;

    public BotaoPortaoViewModel(BotaoPortao b, ServicoControladora c, Action<string, bool> avisar)
    {
        Botao = b;
        _c = c;
        _avisar = avisar;
    }

    public BotaoPortao Botao { get; }
    public string Nome => Botao.Nome;
    [ObservableProperty] private bool _abrindo;

    [RelayCommand]
    private async Task AbrirAsync()
    {
        // Abrindo stays true for at least 1.5 seconds after the attempt ends, whether it succeeded
        // or failed.
        Abrindo = true;
        try
        {
            await _c.AbrirAsync(Botao);
            // The false flag marks the message as a success rather than an error.
            _avisar(Nome + ": comando enviado.", false);
        }
        catch (Exception e) { _avisar(Nome + ": " + e.Message, true); }
        finally { await System.Threading.Tasks.Task.Delay(1500); Abrindo = false; }
    }
}

/// <summary>Um evento do log em memória.</summary>
public class ItemEvento
{
    public ItemEvento(EventoPortaria e) => Evento = e;
    public EventoPortaria Evento { get; }
    /// <summary>
    /// Formats the event's own time directly, with no UTC-to-local conversion, unlike Formato.
    /// </summary>
    public string Hora => Evento.Hora.ToString("HH:mm:ss");
    public string Titulo => Evento.Titulo;
    public string Detalhe => Evento.Detalhe;
    public bool Alerta => Evento.Alerta;
    public bool TemDetalhe => !string.IsNullOrEmpty(Detalhe);
}
