namespace ZenroTix.Nice;

/// <summary>
/// Cadastro de dispositivo (controle, biometria ou teclado).
/// </summary>
public record DispositivoMG3000
{
    /// <summary>
    /// Tamanho do cadastro em bytes.
    /// </summary>
    public const int Tamanho = 39;

    /// <summary>
    /// Contador fixo usado nos cadastros de biometria e teclado (cartão convidado Nice).
    /// </summary>
    public const ushort ContadorCartaoVisitante = 0x5649; // "VI"

    /// <summary>
    /// Tipo do dispositivo.
    /// </summary>
    public required TipoDispositivo Tipo { get; init; }

    /// <summary>
    /// Serial do dispositivo. Para controle remoto, bits 27-24 guardam o nibble baixo
    /// do byte 0.
    /// </summary>
    public uint Serial { get; init; }

    /// <summary>
    /// Contador de sequência do dispositivo.
    /// </summary>
    public ushort Contador { get; init; }

    /// <summary>
    /// Unidade do dispositivo (0–65535).
    /// </summary>
    public int Unidade { get; init; }

    /// <summary>
    /// Bloco do dispositivo (0–255).
    /// </summary>
    public byte Bloco { get; init; }

    /// <summary>
    /// Grupo do dispositivo (0–255).
    /// </summary>
    public byte Grupo { get; init; }

    /// <summary>
    /// Máscara de receptores do dispositivo.
    /// </summary>
    public byte Receptores { get; init; } = 0xFF;

    /// <summary>
    /// Rótulo do dispositivo (até 18 caracteres).
    /// </summary>
    public string Rotulo { get; init; } = "";

    /// <summary>
    /// Indica se o dispositivo é de portaria.
    /// </summary>
    public bool Portaria { get; init; }

    /// <summary>
    /// Número do envio em que o dispositivo acionou pela última vez (0-7); só na leitura.
    /// </summary>
    public int UltimoAcionamento { get; init; }

    /// <summary>
    /// Nível de bateria reportado pelo dispositivo (0–15); só na leitura.
    /// </summary>
    public int NivelBateria { get; init; }

    /// <summary>
    /// Marca do veículo atrelado ao controle.
    /// </summary>
    public MarcaVeiculo Marca { get; init; } = MarcaVeiculo.SemVeiculo;

    /// <summary>
    /// Cor do veículo atrelado ao controle.
    /// </summary>
    public CorVeiculo Cor { get; init; } = CorVeiculo.Branco;

    /// <summary>
    /// Placa do veículo atrelado ao controle (até 7 caracteres).
    /// </summary>
    public string Placa { get; init; } = "";

    /// <summary>
    /// Serializa o cadastro em 39 bytes.
    /// </summary>
    /// <returns>Cadastro serializado.</returns>
    public byte[] ParaBytes()
    {
        var frame = new byte[Tamanho];
        // A remote control puts serial bits 27-24 in the low nibble. Biometry and keypad always
        // carry 3, other types 0. Only remote controls keep more than 24 serial bits on a round
        // trip.
        var nibble = Tipo switch
        {
            TipoDispositivo.ControleRemoto => (byte)((Serial >> 24) & 0x0F),
            TipoDispositivo.Biometria or TipoDispositivo.Senha => (byte)3,
            _ => (byte)0
        };

        // Example: a remote with Serial 0x0A123456 gets low nibble A and bytes 1-3 = 12 34 56.
        frame[0] = (byte)((byte)Tipo << 4 | nibble);
        frame[1] = (byte)(Serial >> 16);
        frame[2] = (byte)(Serial >> 8);
        frame[3] = (byte)Serial;
        frame[4] = (byte)(Contador >> 8);
        frame[5] = (byte)Contador;
        (frame[6], frame[7]) = Protocolo.Unidade(Unidade);
        frame[8] = Bloco;
        frame[9] = Grupo;
        frame[10] = Receptores;
        // Label fills bytes 11-28, padded with spaces; the plate fills 32-38.
        Protocolo.Texto(Rotulo, 18).CopyTo(frame, 11);
        // Byte 29: valor = 0 na escrita (portaria, acionamento e bateria são só de leitura).
        // Byte 30: tipo do veículo; byte 31: cor; placa no restante.
        frame[29] = 0;
        frame[30] = (byte)Marca;
        frame[31] = (byte)Cor;
        Protocolo.Texto(Placa, 7).CopyTo(frame, 32);
        return frame;
    }

    /// <summary>
    /// Interpreta um cadastro de dispositivo recebido.
    /// </summary>
    /// <param name="dados">Frame do dispositivo.</param>
    /// <returns>Cadastro interpretado.</returns>
    public static DispositivoMG3000 DeBytes(ReadOnlySpan<byte> dados)
    {
        if (dados.Length != Tamanho)
        {
            throw new ArgumentException($"Frame de dispositivo deve ter {Tamanho} bytes.");
        }

        // The low nibble is folded back into the serial only for remote controls, so the fixed 3
        // of biometry or keypad never appears in Serial.
        var tipo = (TipoDispositivo)(dados[0] >> 4);
        var serial = ((uint)dados[1] << 16) | ((uint)dados[2] << 8) | dados[3];

        if (tipo == TipoDispositivo.ControleRemoto)
        {
            serial |= (uint)(dados[0] & 0x0F) << 24;
        }

        return new DispositivoMG3000
        {
            Tipo = tipo,
            Serial = serial,
            Contador = (ushort)((dados[4] << 8) | dados[5]),
            Unidade = Protocolo.Unidade(dados[6], dados[7]),
            Bloco = dados[8],
            Grupo = dados[9],
            Receptores = dados[10],
            Rotulo = Protocolo.LerTexto(dados.Slice(11, 18)),
            Portaria = (dados[29] & 0x80) != 0,
            UltimoAcionamento = (dados[29] >> 4) & 0x07,
            NivelBateria = dados[29] & 0x0F,
            Marca = (MarcaVeiculo)dados[30],
            Cor = (CorVeiculo)dados[31],
            Placa = Protocolo.LerTexto(dados.Slice(32, 7))
        };
    }
}
