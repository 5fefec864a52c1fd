/*
 * Searches residents as the user types and shows each match with its unit, contact details and the
 * unit's active vehicles. Each change to the search text triggers a full reload, which rebuilds
 * the vehicle lookup from storage, asks Portaria for up to 300 residents and writes a count
 * summary.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenroTix.Guarita.Core;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Resultado da busca de moradores, com unidade e os veículos dela.</summary>
public record ItemMorador(string Nome, string Unidade, string Detalhe, string Veiculos);

public partial class MoradoresViewModel : PaginaViewModel
{
    private readonly Sessao _s;
    public override string Titulo => "Moradores";
    public override string Icone => "👪";

    [ObservableProperty]
    private string _busca = "";

    partial void OnBuscaChanged(string value) => Recarregar();

    public ObservableCollection<ItemMorador> Resultados { get; } = new();
    [ObservableProperty] private string _resumo = "";

    public MoradoresViewModel(Sessao s) => _s = s;

    public override void Recarregar()
    {
        Resultados.Clear();
        // Active vehicles grouped by unit id into one comma-separated text each; plate and model
        // are joined by a space and trimmed, so a vehicle without a model shows only its plate.
        var veiculos = _s.Banco.Listar<VeiculoDto>().Where(v => v.Ativo)
            .GroupBy(v => v.UnidadeId).ToDictionary(
                g => g.Key, g => string.Join(", ", g.Select(v => (v.Placa + " " + v.Modelo).Trim())));

        var achados = _s.Portaria.BuscarMoradores(Busca, 300);
        foreach (var m in achados)
        {
            var detalhe = string.Join(" • ", new[] { m.Morador.Parentesco, m.Morador.Telefone, m.Morador.Email }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            // Units with no active vehicle fall back to an empty string.
            Resultados.Add(new ItemMorador(m.Morador.Nome, m.Unidade, detalhe,
                veiculos.GetValueOrDefault(m.Morador.UnidadeId, "")));
        }
        // With no results, a blank search means no resident exists at all, while a non-blank one
        // means only that nothing matched.
        Resumo = achados.Count == 0
            ? (string.IsNullOrWhiteSpace(Busca) ? "Nenhum morador cadastrado ainda." : "Nenhum morador encontrado.")
            : $"{achados.Count} morador(es)";
    }
}
