using System.Globalization;
using System.Text;

namespace ZenroTix.Nice;

/// <summary>
/// Regras do protocolo de quadros da MG3000: checksum, BCD, unidade, textos,
/// código do bloco e código Wiegand dos cartões.
/// </summary>
public static class Protocolo
{
    /// <summary>O corpo seguido do checksum (soma dos bytes do corpo, módulo 256).</summary>
    public static byte[] Montar(ReadOnlySpan<byte> corpo)
    {
        var frame = new byte[corpo.Length + 1];
        corpo.CopyTo(frame);
        // Example: body 00 26 gets checksum 0x26.
        frame[^1] = Soma(corpo);
        return frame;
    }

    /// <summary>O último byte confere com a soma dos anteriores.</summary>
    public static bool ChecksumValido(ReadOnlySpan<byte> frame) =>
        frame.Length > 1 && frame[^1] == Soma(frame[..^1]);

    private static byte Soma(ReadOnlySpan<byte> bytes)
    {
        byte soma = 0;
        // Byte addition wraps, so the result is the sum modulo 256.
        foreach (var b in bytes) soma += b;
        return soma;
    }

    /// <summary>Dois dígitos decimais (0 a 99) em BCD.</summary>
    public static byte ParaBcd(int valor)
    {
        if (valor is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(valor), "BCD vai de 0 a 99.");
        // Example: 42 becomes 0x42.
        return (byte)((valor / 10) << 4 | valor % 10);
    }

    /// <summary>
    /// Nibbles are not validated: 0x1A gives 20. Callers that build DateTime get an exception for
    /// impossible values.
    /// </summary>
    public static int DeBcd(byte bcd) => (bcd >> 4) * 10 + (bcd & 0x0F);

    /// <summary>Unidade de 0 a 9999 em quatro dígitos BCD, o par alto primeiro.</summary>
    public static (byte Alto, byte Baixo) Unidade(int unidade)
    {
        if (unidade is < 0 or > 9999) throw new ArgumentOutOfRangeException(nameof(unidade), "Unidade vai de 0 a 9999.");
        // Example: 1234 becomes (0x12, 0x34).
        return (ParaBcd(unidade / 100), ParaBcd(unidade % 100));
    }

    public static int Unidade(byte alto, byte baixo) => DeBcd(alto) * 100 + DeBcd(baixo);

    /// <summary>Texto em ASCII sem acentos, cortado em <paramref name="tamanho"/> e completado com espaços.</summary>
    public static byte[] Texto(string? texto, int tamanho)
    {
        var bytes = Enumerable.Repeat((byte)' ', tamanho).ToArray();
        // FormD splits accents from letters so they can be dropped ("Ç" becomes "C"). Take runs
        // after this, so the length counts visible characters.
        var semAcento = (texto ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .Take(tamanho).ToArray();
        for (int i = 0; i < semAcento.Length; i++)
            bytes[i] = semAcento[i] is >= ' ' and <= '~' ? (byte)semAcento[i] : (byte)'?';
        return bytes;
    }

    public static string LerTexto(ReadOnlySpan<byte> dados) =>
        Encoding.ASCII.GetString(dados).TrimEnd(' ', '\0');

    /// <summary>Código do bloco na controladora: A a Z viram 0 a 25; os números 1 a 230 viram 26 a 255.</summary>
    public static byte BlocoDeTexto(string codigo)
    {
        var c = (codigo ?? "").Trim().ToUpperInvariant();
        if (c.Length == 1 && c[0] is >= 'A' and <= 'Z') return (byte)(c[0] - 'A');
        // "1" becomes 26 and "230" becomes 255.
        if (int.TryParse(c, out var n) && n is >= 1 and <= 230) return (byte)(n + 25);
        throw new ArgumentException($"Bloco \"{codigo}\" inválido: use uma letra (A a Z) ou um número de 1 a 230.");
    }

    public static string BlocoParaTexto(byte bloco) =>
        bloco < 26 ? ((char)('A' + bloco)).ToString() : (bloco - 25).ToString();

    /// <summary>O código impresso no cartão: "FFF,NNNNN" (facility code, bits 23-16, e número, bits 15-0).</summary>
    public static string SerialParaWiegand(uint serial) => $"{(serial >> 16) & 0xFF:000},{serial & 0xFFFF:00000}";

    /// <summary>O serial a partir dos oito dígitos do código Wiegand; ignora W, espaços, vírgulas e traços.</summary>
    public static uint WiegandParaSerial(string codigo)
    {
        var digitos = new string((codigo ?? "").Where(c => !(c is 'W' or 'w' or ' ' or ',' or '-')).ToArray());
        if (digitos.Length != 8 || !digitos.All(char.IsAsciiDigit))
            throw new ArgumentException($"Código Wiegand \"{codigo}\" inválido: são 8 dígitos (ex.: 026,26689).");
        // The first three digits are the facility code and the last five the number.
        var facility = uint.Parse(digitos[..3]);
        var numero = uint.Parse(digitos[3..]);
        if (facility > 255 || numero > 65535)
            throw new ArgumentException($"Código Wiegand \"{codigo}\" inválido: vai até 255,65535.");
        return facility << 16 | numero;
    }
}
