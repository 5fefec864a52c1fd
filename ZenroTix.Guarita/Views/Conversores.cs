/*
 * Static value converters that XAML bindings use to turn booleans, tag text and profile values
 * into brushes and Portuguese labels.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZenroTix.Guarita.Views;

/// <summary>Conversores XAML: texto em Pt-BR nas telas da guarita.</summary>
public static class Conversores
{
    /// <summary>
    /// True (error) gives one brush and false another, and a new brush is built on each conversion.
    /// </summary>
    public static readonly IValueConverter CorMensagem =
        new FuncValueConverter<bool, IBrush>(erro =>
            erro ? new SolidColorBrush(Color.Parse("#991B1B"))
                 : new SolidColorBrush(Color.Parse("#14614F")));

    public static readonly IValueConverter CorEvento =
        new FuncValueConverter<bool, IBrush>(alerta =>
            alerta ? new SolidColorBrush(Color.Parse("#7F1D1D"))
                   : new SolidColorBrush(Color.Parse("#12211E")));

    public static readonly IValueConverter Ativo =
        new FuncValueConverter<bool, string>(a => a ? "ativo" : "DESATIVADO");

    /// <summary>
    /// Null, empty or whitespace-only input gives an empty label, while "A1" becomes "TAG: A1".
    /// </summary>
    public static readonly IValueConverter Tag =
        new FuncValueConverter<string?, string>(t =>
            string.IsNullOrWhiteSpace(t) ? "" : "TAG: " + t);

    /// <summary>
    /// Only "Sindico" is rewritten with its accent, other values pass through their ToString text,
    /// and null becomes an empty string.
    /// </summary>
    public static readonly IValueConverter Perfil =
        new FuncValueConverter<object?, string>(p => (p?.ToString()) switch
        {
            "Sindico" => "Síndico",
            var s => s ?? ""
        });
}
