using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>Morador com a unidade desnormalizada.</summary>
public record MoradorResumo(MoradorDto Morador, string Unidade);

/// <summary>Visitante que está dentro neste momento, junto da unidade que vai visitar.</summary>
public record VisitantePresente(AcessoVisitanteDto Acesso, VisitanteDto Visitante, string Unidade);
public record DomesticoPresente(AcessoDomesticoDto Acesso, DomesticoDto Domestico, string Unidade);
public record CorrespondenciaResumo(CorrespondenciaDto Correspondencia, string Unidade);

/// <summary>Unidade com o bloco junto, para o cadastro.</summary>
public record UnidadeResumo(UnidadeDto Unidade, string Bloco)
{
    /// <summary>
    /// With no block this is just the number; with block "A" and number "101" it yields "A - 101".
    /// </summary>
    public string Nome => string.IsNullOrWhiteSpace(Bloco) ? Unidade.Numero : $"{Bloco} - {Unidade.Numero}";
    /// <summary>
    /// Returns Nome, so the unit shows as its composed name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Nome;
}

/// <summary>Números do cabeçalho da tela do atendente.</summary>
public record Contadores(int Visitantes, int Domesticos, int Correspondencias);
