/*
 * Runs the main window. It builds the page list from the logged-in user's profile and the
 * configuration, tracks the current page, and fills a footer with a clock and with sync and
 * controller status. Sync and controller events are posted to the Avalonia UI thread. Once Parar
 * sets a stop flag, any callback that runs later does nothing.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>
/// View-model da janela principal: páginas + página atual + rodapé (relógio, status).
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    private readonly Sessao _s;
    private readonly Avalonia.Threading.DispatcherTimer _relogio;
    /// <summary>
    /// Set only by Parar and never reset. Posted callbacks check it because they can run after the
    /// shell has stopped.
    /// </summary>
    private bool _parado;

    public List<PaginaViewModel> Paginas { get; }
    public string Condominio => _s.NomeCondominio ?? _s.Config.CodigoCondominio;
    public string Usuario => $"{_s.Usuario?.Nome} ({(_s.Usuario?.Perfil == Perfil.Sindico ? "Síndico" : _s.Usuario?.Perfil.ToString())})";

    [ObservableProperty] private PaginaViewModel _paginaAtual;
    [ObservableProperty] private string _hora = "";
    [ObservableProperty] private string _data = "";
    [ObservableProperty] private string _statusTexto = "Conectando...";
    [ObservableProperty] private IBrush _statusCor = Brushes.Gray;
    [ObservableProperty] private string _controladoraTexto = "";
    [ObservableProperty] private IBrush _controladoraCor = Brushes.Gray;
    public bool MostrarControladora => _s.Config.UsarControladora;
    [ObservableProperty] private string? _avisoLicenca;
    public PainelViewModel Painel { get; }

    public ShellViewModel(Sessao s, ICamera camera, System.Action sair)
    {
        _s = s;
        Painel = new PainelViewModel(s);
        Paginas = new List<PaginaViewModel>
        {
            Painel,
            new VisitantesViewModel(s, camera),
            new CorrespondenciasViewModel(s),
            new MoradoresViewModel(s),
        };
        if (ServicoCadastros.PodeCadastrar(s.Usuario?.Perfil)) Paginas.Add(new CadastrosViewModel(s));
        // The controller page needs both registration permission and UsarControladora. The
        // footer's controller indicator depends only on the setting.
        if (ServicoCadastros.PodeCadastrar(s.Usuario?.Perfil) && s.Config.UsarControladora) Paginas.Add(new ControladoraViewModel(s));
        if (s.Usuario?.Perfil == Perfil.Sindico) Paginas.Add(new UsuariosViewModel(s));
        Paginas.Add(new AjustesViewModel(s, sair));

        // The panel starts as the active page without going through Ir. So no AoSair runs and no
        // extra reload happens here, since the RecarregarTudo call at the end covers it.
        PaginaAtual = Painel;
        Painel.Ativa = true;

        s.Sync.StatusMudou += st => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!_parado) MostrarStatus(st); });
        s.Sync.DadosMudaram += () => Avalonia.Threading.Dispatcher.UIThread.Post(RecarregarTudo);
        s.Controladora.ConexaoMudou += c => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!_parado) MostrarControladoraStatus(c); });
        // Takes the sync service's current counts but overrides Online with how the session
        // started. Entering without internet therefore shows "Sem internet" right away.
        MostrarStatus(s.Sync.Status with { Online = !s.EntrouSemInternet });
        MostrarControladoraStatus(s.Controladora.Conectada);

        _relogio = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        _relogio.Tick += (_, _) => AtualizarHora();
        _relogio.Start();
        AtualizarHora();
        RecarregarTudo();
    }

    private void AtualizarHora()
    {
        var agora = System.DateTime.Now;
        Hora = agora.ToString("HH:mm:ss");
        // The pt-BR culture is fixed, so day and month names come out in Portuguese whatever the
        // machine's culture is.
        Data = agora.ToString("dddd, dd 'de' MMMM", new System.Globalization.CultureInfo("pt-BR"));
    }

    private void MostrarStatus(StatusSincronizacao st)
    {
        // Example: online with 3 pending gives "Online • 3 a enviar" in orange. Online with 0
        // pending gives "Online" in green. Offline is always orange-red, with the queue suffix
        // when there is one.
        var fila = st.Pendentes > 0 ? $" • {st.Pendentes} a enviar" : "";
        StatusTexto = st.Online ? "Online" + fila : "Sem internet" + fila;
        StatusCor = st.Online ? (st.Pendentes > 0 ? Brushes.Orange : Brushes.LimeGreen) : Brushes.OrangeRed;
        // The license notice is reread from the API on every status update, so it only changes
        // when the status does.
        AvisoLicenca = _s.Api.AvisoLicenca;
    }

    private void MostrarControladoraStatus(bool conectada)
    {
        ControladoraTexto = conectada ? "Controladora conectada" : "Controladora desconectada";
        ControladoraCor = conectada ? Brushes.LimeGreen : Brushes.OrangeRed;
    }

    private void RecarregarTudo()
    {
        if (_parado) return;
        foreach (var p in Paginas) p.Recarregar();
    }

    [RelayCommand]
    private void Ir(PaginaViewModel pagina)
    {
        // Choosing the current page again does nothing, so it is not left and reloaded.
        if (ReferenceEquals(pagina, PaginaAtual)) return;
        PaginaAtual.AoSair();
        PaginaAtual.Ativa = false;
        // Clears the old page's message so it does not show up again when the user returns.
        PaginaAtual.Mensagem = null;
        PaginaAtual = pagina;
        pagina.Ativa = true;
        pagina.Recarregar();
        // The users page also loads asynchronously. The task is not awaited.
        if (pagina is UsuariosViewModel u) _ = u.CarregarAsync();
    }

    /// <summary>Para o relógio e avisa cada página que ela saiu de cena.</summary>
    public void Parar()
    {
        // The flag is set before stopping, so callbacks already posted skip their work.
        _parado = true;
        _relogio.Stop();
        foreach (var p in Paginas) p.AoSair();
    }
}
