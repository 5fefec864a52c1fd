namespace ZenroTix.Nice;

/// <summary>
/// Junta o que chega do socket e separa os quadros completos. Um quadro pode chegar
/// partido em várias leituras, ou vários numa leitura só. O que não começa um quadro
/// conhecido, ou não bate o checksum, é descartado byte a byte até realinhar.
/// </summary>
public sealed class LeitorFrames
{
    private readonly List<byte> _bytes = new();

    public List<byte[]> Adicionar(ReadOnlySpan<byte> dados)
    {
        _bytes.AddRange(dados);
        var frames = new List<byte[]>();
        while (_bytes.Count > 0)
        {
            // Every frame starts with 0x00; anything else is skipped to resynchronize.
            if (_bytes[0] != 0x00) { _bytes.RemoveAt(0); continue; }
            if (_bytes.Count < 2) break;
            var tamanho = Tamanho();
            // Unknown opcode: only the leading zero is dropped, so a real frame starting at the
            // next byte is still found.
            if (tamanho == 0) { _bytes.RemoveAt(0); continue; }
            // Waits for more data while the size is pending or the frame is incomplete.
            if (tamanho < 0 || _bytes.Count < tamanho) break;
            var frame = _bytes.GetRange(0, tamanho).ToArray();
            // A bad checksum drops one byte, not the whole span, since a valid frame may begin
            // inside it.
            if (!Protocolo.ChecksumValido(frame)) { _bytes.RemoveAt(0); continue; }
            _bytes.RemoveRange(0, tamanho);
            frames.Add(frame);
        }
        return frames;
    }

    /// <summary>Tamanho do quadro, checksum incluído, pelo comando; 0 se desconhecido, -1 se falta ler.</summary>
    private int Tamanho() => _bytes[1] switch
    {
        0x04 => 20,
        0x07 => 5,
        0x0B => 3,
        0x0C => 9,
        0x1D => 4,
        0x21 => 19,
        0x26 => 8,
        0x28 => 22,
        0x2A => 11,
        0x2E => 9,
        0x46 => 42,
        0x43 when _bytes.Count < 4 => -1,
        0x43 => _bytes[2] == 0x03 && _bytes[3] == 0x00 ? 44 : 5,
        _ => 0
    };
}
