/*
 * Pairs each device type with a display label, and ToString returns that label so lists show it.
 * NomeDe falls back to the enum name for types not in Todas.
 */
using ZenroTix.Nice;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Escolha amigável pra "com o que eu fecho esse portão".</summary>
public record OpcaoReceptor(TipoDispositivo Tipo, string Nome)
{
    public static readonly List<OpcaoReceptor> Todas = new()
    {
        new(TipoDispositivo.ControleRemoto, "Controle remoto (RF)"),
        new(TipoDispositivo.Cartao, "Cartão (CT)"),
        new(TipoDispositivo.TagAtivo, "TAG ativo (TA)"),
        new(TipoDispositivo.TagPassivo, "TAG passivo (TP)"),
    };

    public static string NomeDe(TipoDispositivo t) => Todas.FirstOrDefault(o => o.Tipo == t)?.Nome ?? t.ToString();

    public override string ToString() => Nome;
}
