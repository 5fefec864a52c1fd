/*
 * Holds one editable open button as observable name, receiver type, receiver and output values,
 * plus the fixed option lists a view binds its choices to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Guarita.Views;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Botão de abrir editável: nome + tipo de receptor + receptor/saída.</summary>
public partial class BotaoEditavel : ObservableObject
{
    [ObservableProperty] private string _nome = "";
    /// <summary>
    /// Defaults to the first entry of OpcaoReceptor.Todas, so construction throws if that list is
    /// empty.
    /// </summary>
    [ObservableProperty] private OpcaoReceptor _receptorTipo = OpcaoReceptor.Todas[0];
    [ObservableProperty] private int _receptor = 1;
    [ObservableProperty] private int _saida = 1;

    public List<OpcaoReceptor> Tipos => OpcaoReceptor.Todas;
    public List<int> Numeros1a8 { get; } = Enumerable.Range(1, 8).ToList();
    public List<int> Numeros1a4 { get; } = Enumerable.Range(1, 4).ToList();
}
