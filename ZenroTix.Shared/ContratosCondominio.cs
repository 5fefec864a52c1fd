/*
 * Immutable records that describe a condominium, a request to create one along with its first
 * administrator account, and a licence change.
 */
namespace ZenroTix.Shared;

public record CondominioDto(
    Guid Id, string Nome, string Codigo, string? Documento, StatusLicenca StatusLicenca,
    DateTime? LicencaValidaAte, int MaxGuaritas, DateTime CriadoEm);

public record NovoCondominioRequest(
    string Nome,
    string Codigo,
    string? Documento,
    int MaxGuaritas,
    DateTime? LicencaValidaAte,
    string LoginAdministrador,
    string SenhaAdministrador,
    string NomeAdministrador);

/// <summary>
/// Sets the licence status, optional expiry and guard-post limit together.
/// </summary>
public record LicencaRequest(StatusLicenca Status, DateTime? ValidaAte, int MaxGuaritas);
