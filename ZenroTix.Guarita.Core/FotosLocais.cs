using System.Collections.Concurrent;

namespace ZenroTix.Guarita.Core;

/// <summary>
/// Fotos deste computador: as de cadastro que vêm da central
/// e as da câmera do próprio atendimento.
///
/// Esta pasta é só cache; o servidor é a verdade.
/// </summary>
public class FotosLocais
{
    private static readonly TimeSpan EsperaNovaTentativa = TimeSpan.FromMinutes(2);

    private readonly string _pasta;
    private readonly BancoLocal? _banco;
    private readonly ApiCliente? _api;
    private readonly ConcurrentDictionary<Guid, Task<string?>> _baixando = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _naoAchou = new();

    public FotosLocais(string pasta, BancoLocal? banco = null, ApiCliente? api = null)
    {
        _pasta = pasta;
        _banco = banco;
        _api = api;
        Directory.CreateDirectory(pasta);
    }

    /// <summary>O id de uma foto do cadastro a partir da sua URL no servidor.</summary>
    public static Guid? IdDaUrl(string? url)
    {
        const string prefixo = "foto:";
        if (url is null || !url.StartsWith(prefixo)) return null;
        return Guid.TryParse(url.AsSpan(prefixo.Length), out var id) ? id : null;
    }

    private string Arquivo(Guid id) => Path.Combine(_pasta, $"{id:N}.jpg");

    /// <summary>Guarda a foto (da câmera da guarita) e devolve a URL que vai no registro.</summary>
    public string Salvar(byte[] jpeg)
    {
        var id = Guid.NewGuid();
        var arquivo = Arquivo(id);
        // Writing to a temp file and then moving it means readers never see a half-written photo.
        File.WriteAllBytes(arquivo + ".tmp", jpeg);
        File.Move(arquivo + ".tmp", arquivo, overwrite: true);
        _banco?.MarcarFotoPendente(id);
        return $"foto:{id}";
    }

    /// <summary>O arquivo de uma foto se já está aqui; sem baixar nada.</summary>
    public string? Caminho(string? fotoUrl)
    {
        if (fotoUrl is null) return null;

        string? arquivo;
        if (fotoUrl.StartsWith("local:"))
        {
            // GetFileName drops any directory part, so the file is always looked up inside the
            // folder.
            arquivo = Path.Combine(_pasta, Path.GetFileName(fotoUrl[6..]));
        }
        else
        {
            var id = IdDaUrl(fotoUrl);
            if (id is null) return null;
            arquivo = Arquivo((Guid)id);
        }

        return File.Exists(arquivo) ? arquivo : null;
    }

    /// <summary>Aponta foto do cadastro que ainda não foi baixada.</summary>
    public bool PrecisaBaixar(string? fotoUrl)
    {
        if (_api is null) return false;
        var id = IdDaUrl(fotoUrl);
        if (id is null || File.Exists(Arquivo((Guid)id))) return false;
        // An id that failed or was not found is retried only after the two-minute wait.
        return !_naoAchou.TryGetValue((Guid)id, out var quando) || DateTime.UtcNow - quando >= EsperaNovaTentativa;
    }

    /// <summary>A foto (baixa da central se precisar); null se não existir.</summary>
    public async Task<string?> ObterAsync(string? fotoUrl, CancellationToken ct = default)
    {
        var local = Caminho(fotoUrl);
        if (local is not null) return local;
        if (!PrecisaBaixar(fotoUrl)) return null;

        // PrecisaBaixar returned true, so the URL parsed to an id.
        var id = IdDaUrl(fotoUrl)!.Value;
        // Concurrent callers for the same id share one download; it runs with the first caller's
        // token.
        var tarefa = _baixando.GetOrAdd(id, i => BaixarAsync(i, ct));
        try
        {
            return await tarefa;
        }
        finally
        {
            // Removes the entry only if it is still this task, so a download started later for the
            // same id is not dropped from the map.
            _baixando.TryRemove(new KeyValuePair<Guid, Task<string?>>(id, tarefa));
        }
    }

    private async Task<string?> BaixarAsync(Guid id, CancellationToken ct)
    {
        try
        {
            var bytes = await _api!.BaixarFotoAsync(id, ct);
            if (bytes is null || bytes.Length == 0)
            {
                _naoAchou[id] = DateTime.UtcNow;
                return null;
            }
            var destino = Arquivo(id);
            // A unique temp name per download keeps two writers of the same id from clashing
            // before the move.
            var temp = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, ct);
            File.Move(temp, destino, overwrite: true);
            // Success clears the miss, so PrecisaBaixar stops waiting on it.
            _naoAchou.TryRemove(id, out _);
            return destino;
        }
        catch (Exception ex) when (ex is SemConexao or ErroServidor or IOException)
        {
            _naoAchou[id] = DateTime.UtcNow;
            return null;
        }
    }

    /// <summary>
    /// Manda ao servidor as fotos tiradas neste computador.
    /// Sai da fila quando o servidor confirma ou recusa de vez.
    /// </summary>
    public async Task EnviarPendentesAsync(CancellationToken ct = default)
    {
        if (_banco is null || _api is null) return;

        foreach (var id in _banco.FotosPendentes())
        {
            var arquivo = Arquivo(id);
            if (!File.Exists(arquivo))
            {
                // O arquivo sumiu: não há nada para mandar.
                _banco.RemoverFotoPendente(id);
                continue;
            }
            try
            {
                await _api.EnviarFotoAsync(id, await File.ReadAllBytesAsync(arquivo, ct), ct);
            }
            catch (ErroServidor ex) when (ex.Status == System.Net.HttpStatusCode.BadRequest)
            {
                // Será recusada sempre: sair da fila, ou nunca mais sairá.
            }
            // Reached after success or a 400; any other failure leaves the photo queued and ends
            // this pass.
            _banco.RemoverFotoPendente(id);
        }
    }
}
