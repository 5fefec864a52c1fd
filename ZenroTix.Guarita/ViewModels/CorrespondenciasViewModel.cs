/*
 * Drives the mail desk page: it registers incoming mail for a unit and lists pending items, each
 * with its own deliver command. ItemCorrespondencia wraps one pending record and hands itself back
 * to the view model's Entregar, which records who collected it and reloads the list. Each reload
 * re-reads pending mail from the session's Portaria and applies the text filter, so the list
 * mirrors storage rather than local edits. Choosing a unit refreshes the resident names offered
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Uma correspondência pendente (dado + o que foi digitado para entregar).</summary>
public partial class ItemCorrespondencia : ObservableObject
{
    /// <summary>
    /// Callback from the owning view model; the item never talks to storage itself.
    /// </summary>
    private readonly Action<ItemCorrespondencia> _entregar;

    public ItemCorrespondencia(CorrespondenciaResumo d, Action<ItemCorrespondencia> entregar)
    {
        Dados = d;
        _entregar = entregar;
        _retiradoPor = d.Correspondencia.Destinatario ?? "";   // sugere o nome do morador registrado
    }

    /// <summary>Entrega direto, sem janela: o nome de quem retirou vem da caixa ao lado do botão.</summary>
    [RelayCommand] private void Entregar() => _entregar(this);

    public CorrespondenciaResumo Dados { get; }
    public string Unidade => Dados.Unidade;
    /// <summary>
    /// Only non-blank parts are joined, e.g. type "Sedex" with no recipient gives just "Sedex",
    /// with no dangling separator.
    /// </summary>
    public string Titulo => string.Join(" • ", new[] { Dados.Correspondencia.Tipo, Dados.Correspondencia.Destinatario }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
    public string Detalhe => Dados.Correspondencia.Detalhe ?? "";
    public string Recebida => "Chegou " + Formato.DataHora(Dados.Correspondencia.RecebidaEm);

    [ObservableProperty] private string _retiradoPor = "";
}

public partial class CorrespondenciasViewModel : PaginaViewModel
{
    private readonly Sessao _s;
    public override string Titulo => "Correspondências";
    public override string Icone => "📦";

    public List<string> Tipos { get; } = new() { "Carta", "Sedex", "Pacote", "Encomenda",
        "Delivery", "Conta/Boleto", "Outro" };

    [ObservableProperty] private List<UnidadeResumo> _unidades = new();
    [ObservableProperty] private UnidadeResumo? _unidade;
    [ObservableProperty] private List<string> _moradoresDaUnidade = new();
    [ObservableProperty] private string _destinatario = "";
    [ObservableProperty] private string _tipo = "Encomenda";
    [ObservableProperty] private string _detalhe = "";

    public ObservableCollection<ItemCorrespondencia> Pendentes { get; } = new();

    public int TotalPendentes => Pendentes.Count;

    public CorrespondenciasViewModel(Sessao s) => _s = s;

    public override void Recarregar()
    {
        // The id is kept before the list is replaced because the new list holds new objects; the
        // unit is reselected by id and becomes null if it no longer exists.
        var id = Unidade?.Unidade.Id;
        Unidades = _s.Portaria.Unidades();
        if (id != null) Unidade = Unidades.FirstOrDefault(u => u.Unidade.Id == id);
        CarregarPendentes();
    }

    private void CarregarPendentes()
    {
        var texto = (Filtro ?? "").Trim().ToLowerInvariant();
        Pendentes.Clear();
        foreach (var c in _s.Portaria.CorrespondenciasPendentes())
        {
            // Case-insensitive substring match on unit name or recipient; an empty or blank filter
            // keeps every item.
            if (texto.Length > 0 &&
                !c.Unidade.ToLowerInvariant().Contains(texto) &&
                !(c.Correspondencia.Destinatario ?? "").ToLowerInvariant().Contains(texto)) continue;
            Pendentes.Add(new ItemCorrespondencia(c, Entregar));
        }
        // TotalPendentes is computed, so its change must be raised by hand after the collection is
        // rebuilt.
        OnPropertyChanged(nameof(TotalPendentes));
    }

    [ObservableProperty] private string _filtro = "";

    partial void OnFiltroChanged(string value) => CarregarPendentes();

    [RelayCommand]
    private void Receber() => Tentar(() =>
    {
        // The check runs before the store call, so nothing is recorded without a unit.
        if (Unidade == null) throw new ArgumentException("Escolha a unidade.");
        _s.Portaria.ReceberCorrespondencia(Unidade.Unidade.Id, Vazio(Destinatario), Tipo, Vazio(Detalhe));
        // The name is captured here because Unidade is cleared on the next line and the message
        // still needs it.
        var unidade = Unidade.Nome;
        Destinatario = ""; Detalhe = ""; Unidade = null;     // zera tudo para o próximo
        CarregarPendentes();
        Ok($"Correspondência registrada para a unidade {unidade}.");
    });

    private void Entregar(ItemCorrespondencia item)
    {
        Tentar(() =>
        {
            _s.Portaria.EntregarCorrespondencia(item.Dados.Correspondencia.Id, item.RetiradoPor);
            // Rebuilding also drops any names typed into other items' boxes, since every item is
            // recreated.
            CarregarPendentes();   // some da lista
            Ok($"Entregue para {item.RetiradoPor.Trim()} (unidade {item.Unidade}).");
        });
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and other text is trimmed, e.g. "  apto 2 " gives
    /// "apto 2".
    /// </summary>
    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Runs on every unit change, including the reset in Receber, where a null unit empties the
    /// name list.
    /// </summary>
    partial void OnUnidadeChanged(UnidadeResumo? value) => MoradoresDaUnidade = value == null
        ? new List<string>()
        : (_s.Portaria.MoradoresDaUnidade(value.Unidade.Id).Select(m => m.Nome)).ToList();
}
