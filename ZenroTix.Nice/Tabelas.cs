/*
 * Byte codes the MG3000 protocol uses for device types, device-command results, event kinds, and
 * vehicle make and colour.
 */
namespace ZenroTix.Nice;

public enum TipoDispositivo : byte
{
    /// <summary>
    /// The values are wire codes and all fit in four bits, since events pack the type into the high
    /// nibble of a byte. There is no code 4.
    /// </summary>
    ControleRemoto = 1, TagAtivo = 2, Cartao = 3, Biometria = 5, TagPassivo = 6, Senha = 7
}

public enum RespostaDispositivo : byte
{
    /// <summary>
    /// The simulator replies only with Ok, JaCadastrado and NaoEncontrado.
    /// </summary>
    Ok = 0, MemoriaCheia = 1, JaCadastrado = 2, NaoEncontrado = 3,
    BiometriaMestreCheia = 0xF1, ErroNoFrame = 0xFE
}

public enum TipoEvento : byte
{
    DispositivoAcionado = 0, Passagem = 1, EquipamentoLigado = 2, DespertaPorteiro = 3,
    MudancaProgramacao = 4, AcionamentoBotoeiraGuarita = 5, AcionamentoPeloPc = 6,
    ReceptoresNaoAtualizados = 7, TentativaClonagem = 8, Panico = 9, SdCardRemovido = 10,
    RestoreEfetuado = 11, EventoReceptor = 12, BackupAutomatico = 13, BackupManual = 14,
    PorteiroEletronico = 15
}

public enum MarcaVeiculo : byte
{
    /// <summary>
    /// Codes run from 0 to 31 with no gaps.
    /// </summary>
    Audi = 0, Bmw = 1, Chevrolet = 2, Chrysler = 3, Citroen = 4, Ferrari = 5, Fiat = 6, Ford = 7,
    Gm = 8, Honda = 9, Hyundai = 10, Importado = 11, Jaguar = 12, Jeep = 13, Kia = 14,
    Lamborghini = 15, LandRover = 16, Mazda = 17, Mercedes = 18, Mitsubishi = 19, Moto = 20,
    Nissan = 21, Veiculo = 22, Peugeot = 23, Porsche = 24, Renault = 25, Subaru = 26, Suzuki = 27,
    Toyota = 28, Volkswagen = 29, Volvo = 30, SemVeiculo = 31
}

public enum CorVeiculo : byte
{
    /// <summary>
    /// Codes run from 0 to 15 with no gaps.
    /// </summary>
    Amarelo = 0, Azul = 1, Bege = 2, Branco = 3, Cinza = 4, Dourado = 5, Fantasia = 6, Grena = 7,
    Laranja = 8, Marrom = 9, Prata = 10, Preto = 11, Rosa = 12, Roxo = 13, Verde = 14, Vermelho = 15
}
