namespace ZenroTix.Nice;

/// <summary>
/// Um controle que tocou em um receptor sem estar gravado. As informações tiram o usuário
/// do escuro sem precisar abrir o software da Nice — mas nada é gravado automaticamente:
/// o operador confere e decide.
/// </summary>
public record DispositivoNaoCadastrado(
    TipoDispositivo Tipo,
    uint Serial,
    ushort Contador,
    bool BateriaFraca);
