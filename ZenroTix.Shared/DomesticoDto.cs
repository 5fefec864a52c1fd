/*
 * Positional record whose init-only properties hold Nome, Rg, Cpf and other fields for a
 * UnidadeId, with DiasPermitidos as DiasSemana; Excluido defaults to false.
 */
using System;

namespace ZenroTix.Shared;

public record DomesticoDto(
        Guid Id,
        Guid UnidadeId,
        string Nome,
        string Funcao,
        string Rg,
        string Cpf,
        string Responsavel,
        DiasSemana DiasPermitidos,
        bool SubirDireto,
        string FotoUrl,
        string Tag,
        bool Ativo,
        DateTime AtualizadoEm,
        bool Excluido = false) : ISincronizavel;
