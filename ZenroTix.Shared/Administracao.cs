/*
 * Immutable records for user and guarita administration: views, create and update requests, and a
 * creation response.
 */
namespace ZenroTix.Shared;

public record UsuarioDto(
    Guid Id,
    string Nome,
    string Login,
    Perfil Perfil,
    bool Ativo);

public record NovoUsuarioRequest(
    string Nome,
    string Login,
    string Senha,
    Perfil Perfil);

/// <summary>
/// NovaSenha is nullable, unlike the required Senha on creation.
/// </summary>
public record AlterarUsuarioRequest(
    string Nome,
    Perfil Perfil,
    bool Ativo,
    string? NovaSenha);

public record GuaritaDto(
    Guid Id,
    string Nome,
    bool Ativa,
    DateTime? UltimoContato = null);

public record GuaritaCriadaResponse(
    GuaritaDto Guarita,
    string Chave);
