/*
 * Drives the dashboard: one button view model per configured gate button, a live event list, the
 * last alert and three counters. Controller events are posted to the UI thread and inserted newest
 * first, capped at 300. When the controller is disabled, a local hint event is added instead.
 * ItemPresente wraps a present visitor, its photo and an exit callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

public partial class PainelViewModel : PaginaViewModel
{
    private readonly Sessao _s;

    public PainelViewModel(Sessao s)
    {
        _s = s;
        // Each button reports through the page's Ok or Falha, chosen by the error flag.
        Botoes = s.Config.Botoes.Select(b => new BotaoPortaoViewModel(b, s.Controladora,
                (t, erro) => { if (erro) Falha(t); else Ok(t); })).ToList();
        s.Controladora.Evento += e => Avalonia.Threading.Dispatcher.UIThread.Post(() => Adicionar(e));
        if (!s.Config.UsarControladora)
            Adicionar(new EventoPortaria(DateTime.Now, "Controladora desativada",
                "Ative em \"Configurar guarita\" na tela de login para ver os eventos ao vivo.", false, null));
    }

    public override string Titulo => "Painel";
    public override string Icone => "🏠";

    [ObservableProperty] private int _visitantes;
    [ObservableProperty] private int _domesticos;
    [ObservableProperty] private int _correspondencias;
    [ObservableProperty] private ItemEvento? _ultimoAlerta;
    public List<BotaoPortaoViewModel> Botoes { get; }
    public bool UsaControladora => _s.Config.UsarControladora;
    public ObservableCollection<ItemEvento> Eventos { get; } = new();
    public bool SemEventos => Eventos.Count == 0;

    public void Adicionar(EventoPortaria e)
    {
        var item = new ItemEvento(e);
        // Newest at index 0; the oldest entries are dropped once there are more than 300.
        Eventos.Insert(0, item);
        while (Eventos.Count > 300) Eventos.RemoveAt(Eventos.Count - 1);
        // A newer alert replaces the previous one; non-alert events leave it untouched.
        if (e.Alerta) UltimoAlerta = item;
        // SemEventos is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(SemEventos));
    }

    [RelayCommand] private void FecharAlerta() => UltimoAlerta = null;

    public override void Recarregar()
    {
        var c = _s.Portaria.Contar();
        Visitantes = c.Visitantes; Domesticos = c.Domesticos; Correspondencias = c.Correspondencias;
    }
}

public partial class ItemPresente : ObservableObject
{
    private readonly Action<ItemPresente> _saida;
    public ItemPresente(VisitantePresente d, Bitmap? foto, Action<ItemPresente> saida)
    {
        Dados = d; Foto = foto; _saida = saida;
    }
    public VisitantePresente Dados { get; }
    public string Nome => Dados.Visitante?.Nome ?? "(visitante)";
    public string Unidade => Dados.Unidade;
    /// <summary>
    /// Example: Tipo "Prestador", no company, empty AutorizadoPor and vehicle "ABC1234" give
    /// "Prestador • ABC1234"; the access record's vehicle wins over the visitor's.
    /// </summary>
    public string Detalhe => string.Join(" • ", new[] { Dados.Visitante?.Tipo, Dados.Visitante?.Empresa,
        Dados.Acesso.AutorizadoPor is { Length: > 0 } a ? "autorizado por " + a : null,
        Dados.Acesso.Veiculo ?? Dados.Visitante?.Veiculo }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string Entrada => $"Entrou {Formato.DataHora(Dados.Acesso.Entrada)} ({Formato.Tempo(Dados.Acesso.Entrada)})";
    public Bitmap? Foto { get; }
    /// <summary>
    /// Hands this item to the owner's callback, which decides what an exit does.
    /// </summary>
    [RelayCommand] private void Saida() => _saida(this);
}
