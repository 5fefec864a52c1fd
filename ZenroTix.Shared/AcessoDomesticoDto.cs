/*
 * Positional record whose init-only properties hold Entrada, a nullable Saida and the linked ids;
 * Excluido defaults to false when omitted.
 */
using System;

namespace ZenroTix.Shared;

public record AcessoDomesticoDto(
        Guid Id,
        Guid DomesticoId,
        Guid UnidadeId,
        DateTime Entrada,
        DateTime? Saida,
        Guid? UsuarioEntradaId,
        Guid? UsuarioSaidaId,
        string Observacao,
        DateTime AtualizadoEm,
        bool Excluido = false) : ISincronizavel;
