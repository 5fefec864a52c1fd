using System.Linq;
using ZenroTix.Shared;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Um item do enum de tipo de dispositivo, para o ComboBox (com nome amigável).</summary>
public record OpcaoTipoDispositivo(TipoDispositivoAcesso Tipo, string Nome)
{
    public static readonly List<OpcaoTipoDispositivo> Todos = new()
    {
        new(TipoDispositivoAcesso.ControleRemoto, "Controle remoto"),
        new(TipoDispositivoAcesso.TagPassivo, "TAG (passivo)"),
        new(TipoDispositivoAcesso.TagAtivo, "TAG ativo"),
        new(TipoDispositivoAcesso.Cartao, "Cartão / chaveiro"),
    };

    public static string NomeDe(TipoDispositivoAcesso t) =>
        Todos.FirstOrDefault(o => o.Tipo == t)?.Nome ?? t.ToString();
    /// <summary>
    /// The ComboBox displays ToString, so this returns the friendly name instead of the record's
    /// default text.
    /// </summary>
    public override string ToString() => Nome;
}

/// <summary>Um item de morador/veículo, para escolher um vínculo no ComboBox. Id null + Nenhum = sem vínculo.</summary>
public record OpcaoVinculo(Guid? Id, string Nome)
{
    public static readonly OpcaoVinculo Nenhum = new(null, "(nenhum)");
    public override string ToString() => Nome;
}

/// <summary>Linha da lista de dispositivos cadastrados, pronta pro binding na tela.</summary>
public record ItemDispositivo(DispositivoAcessoDto Dto, string Morador, string Veiculo)
{
    public string Tipo => OpcaoTipoDispositivo.NomeDe(Dto.Tipo);
    public string Titulo => $"{Tipo}  {Dto.Serial}{(Dto.Ativo ? "" : "  (DESATIVADO)")}";
    /// <summary>
    /// Blank parts are dropped so no stray separators appear. For a Cartão the serial is read as
    /// hexadecimal. Receptores is a bit mask with bit 0 for R1; 255 (all eight) is omitted, and 5
    /// (binary 101) shows "receptores 1,3".
    /// </summary>
    public string Detalhe => string.Join(" • ", new[]
    {
        Dto.Rotulo,
        Morador,
        Veiculo,
        Dto.Tipo == TipoDispositivoAcesso.Cartao
            ? $"W: {ZenroTix.Nice.Protocolo.SerialParaWiegand(Convert.ToUInt32(Dto.Serial, 16))}"
            : null,
        Dto.Receptores == 255 ? null : $"receptores " + string.Join(",", Enumerable.Range(1, 8).Where(i => (Dto.Receptores & (1 << (i - 1))) != 0)),
    }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
