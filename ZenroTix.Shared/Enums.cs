/*
 * Declares shared enumerations for user profiles, weekday bitmasks, license status and access
 * device types; only DiasSemana is a flags type whose values combine.
 */
namespace ZenroTix.Shared;

public enum Perfil
{
    Porteiro = 1,
    Supervisor = 2,
    Sindico = 3,
    Administrador = 4,
    SuperAdmin = 99
}

/// <summary>Dias da semana em máscara de bits (combináveis com '|').</summary>
[Flags]
public enum DiasSemana
{
    Nenhum = 0,
    Domingo = 1,
    Segunda = 2,
    Terca = 4,
    Quarta = 8,
    Quinta = 16,
    Sexta = 32,
    Sabado = 64,
    /// <summary>
    /// 127 is 1+2+4+8+16+32+64, all seven weekday bits set.
    /// </summary>
    Todos = 127
}

public enum StatusLicenca
{
    Teste = 1,
    Ativa = 2,
    Suspensa = 3,
    Cancelada = 4
}

public enum TipoDispositivoAcesso
{
    ControleRemoto = 1,
    TagAtivo = 2,
    Cartao = 3,
    TagPassivo = 6
}
