namespace ZenroTix.Guarita.Core;

/// <summary>O que o aplicador resolveu com os comandos que vieram do servidor.</summary>
public record ResultadoAplicacao(int Gravados, int Apagados, int Falhas, List<string> Avisos);

/// <summary>
/// O que aconteceu ao trazer, da controladora, as pessoas que estavam lá:
/// o que era de fato novo e tudo o que ficou de fora.
/// </summary>
public record ResultadoImportacaoControladora(
    int Lidos,
    int Novos,
    int JaExistiam,
    int VeiculosCriados,
    List<string> SemUnidade,
    int UnidadesCriadas = 0,
    int BlocosCriados = 0);
