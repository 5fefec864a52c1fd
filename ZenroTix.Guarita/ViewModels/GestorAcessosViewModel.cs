using CommunityToolkit.Mvvm.ComponentModel;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Receptor (R1..R8) marcável para ser usado na seleção de receptores.</summary>
public partial class ReceptorMarcavel : ObservableObject
{
    public ReceptorMarcavel(int numero) => Numero = numero;
    public int Numero { get; }
    public string Nome => $"R{Numero}";
    /// <summary>
    /// Receptors start checked, so a freshly built list selects all eight until the user unchecks
    /// some.
    /// </summary>
    [ObservableProperty] private bool _marcado = true;
}

/// <summary>Marcavel de um dia da semana para ser usado nas da seleção de "Dias passíveis de acesso".</summary>
public partial class DiaMarcavel : ObservableObject
{
    public DiasSemana Dia { get; init; }
    public string Nome { get; init; } = "";
    [ObservableProperty] private bool _marcado;

    /// <summary>
    /// Each call returns a new array, so every form gets its own unchecked set of days and marking
    /// one never affects another.
    /// </summary>
    public static IEnumerable<DiaMarcavel> Semana() => new[]
    {
        new DiaMarcavel { Dia = DiasSemana.Segunda, Nome = "Seg" },
        new DiaMarcavel { Dia = DiasSemana.Terca, Nome = "Ter" },
        new DiaMarcavel { Dia = DiasSemana.Quarta, Nome = "Qua" },
        new DiaMarcavel { Dia = DiasSemana.Quinta, Nome = "Qui" },
        new DiaMarcavel { Dia = DiasSemana.Sexta, Nome = "Sex" },
        new DiaMarcavel { Dia = DiasSemana.Sabado, Nome = "Sáb" },
        new DiaMarcavel { Dia = DiasSemana.Domingo, Nome = "Dom" },
    };
}

/// <summary>Linha do gestor de acessos (aba Usuários).</summary>
public record ItemUsuario(UsuarioDto Dto)
{
    public string Titulo => $"{Dto.Nome}   ({Dto.Login})";
    public string Descricao => $"{NomePerfil(Dto.Perfil)} • {(Dto.Ativo ? "ativo" : "DESATIVADO")}";
    /// <summary>
    /// Only Síndico and SuperAdmin have a custom label; every other profile shows its enum member
    /// name.
    /// </summary>
    public static string NomePerfil(Perfil p) => p switch
    {
        Perfil.Sindico => "Síndico",
        Perfil.SuperAdmin => "Dono do sistema",
        _ => p.ToString(),
    };
}

/// <summary>Linha do gestor de acessos (aba Guaritas dos Plantões).</summary>
public record ItemGuarita(GuaritaDto Dto)
{
    public string Nome => Dto.Nome;
    public bool Ativa => Dto.Ativa;
    /// <summary>
    /// A null UltimoContato means the guarita never connected; otherwise the time is converted to
    /// local before formatting.
    /// </summary>
    public string Descricao => $"{(Dto.Ativa ? "ativa" : "DESATIVADA")}" +
                               (Dto.UltimoContato is { } d ? $" • último contato {d.ToLocalTime():dd/MM HH:mm}" : " • nunca conectou");
}
