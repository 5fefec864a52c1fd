namespace ZenroTix.Nice;

/// <summary>
/// Evento de 16 bytes da MG3000: byte 0 com o tipo do evento (nibble alto) e os bits altos do
/// serial de um controle (nibble baixo); 1-3 o serial; 4-9 hora, minuto, segundo, dia, mês e ano
/// em BCD; 10 o tipo do dispositivo (nibble alto) e o receptor menos um; 11-12 a unidade; 13 o bloco.
/// </summary>
public record EventoMG3000(
    byte[] Bruto,
    TipoEvento Tipo,
    TipoDispositivo TipoDispositivo,
    uint Serial,
    DateTime Hora,
    int Receptor,
    int Unidade,
    byte Bloco)
{
    public const int Tamanho = 16;

    public static EventoMG3000 DeBytes(ReadOnlySpan<byte> dados)
    {
        if (dados.Length != Tamanho)
            throw new ArgumentException($"Evento deve ter {Tamanho} bytes.");

        // The device type is read first, because it decides whether the low nibble of byte 0
        // belongs to the serial.
        var tipoDispositivo = (TipoDispositivo)(dados[10] >> 4);
        var serial = (uint)(dados[1] << 16 | dados[2] << 8 | dados[3]);
        if (tipoDispositivo == TipoDispositivo.ControleRemoto)
            serial |= (uint)(dados[0] & 0x0F) << 24;

        DateTime hora;
        try
        {
            // Events store time (4-6) before date (7-9), the reverse of the clock reply. An
            // invalid BCD such as month 0x13 throws and falls back below.
            hora = new DateTime(2000 + Protocolo.DeBcd(dados[9]), Protocolo.DeBcd(dados[8]), Protocolo.DeBcd(dados[7]),
                Protocolo.DeBcd(dados[4]), Protocolo.DeBcd(dados[5]), Protocolo.DeBcd(dados[6]), DateTimeKind.Local);
        }
        catch (ArgumentOutOfRangeException)
        {
            hora = DateTime.Now; // evento sem data válida: vale a hora em que chegou
        }

        // The receptor sits zero-based in the low nibble of byte 10: 0 becomes receptor 1.
        return new EventoMG3000(dados.ToArray(), (TipoEvento)(dados[0] >> 4), tipoDispositivo, serial, hora,
            (dados[10] & 0x0F) + 1, Protocolo.Unidade(dados[11], dados[12]), dados[13]);
    }
}
