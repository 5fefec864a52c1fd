/*
 * Login records: credentials scoped by a condominium code go in, and a token with its expiry comes
 * out.
 */
namespace ZenroTix.Shared;

// ------------------------------------------------------------------
// Login de operador / guarita
// ------------------------------------------------------------------

public record LoginRequest(string CodigoCondominio, string Login, string Senha, string? ChaveGuarita = null);

public record LoginResponse(string Token, DateTime ExpiraEm, UsuarioDto Usuario, string? CondominioNome,
    Guid? GuaritaId, string? AvisoLicenca);
