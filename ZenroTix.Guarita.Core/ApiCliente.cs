using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>O servidor respondeu com erro (4xx). Leva o status e a mensagem que ele mandou.</summary>
public class ErroServidor : Exception
{
    public HttpStatusCode Status { get; }

    public ErroServidor(HttpStatusCode status, string mensagem) : base(mensagem) => Status = status;
}

/// <summary>O servidor nao respondeu (rede caiu, timeout) ou falhou do lado dele (5xx). Fora do ErroServidor
/// de proposito: e uma falha transitoria, diferente de uma resposta 4xx que o operador precisa ver.</summary>
public class SemConexao : Exception
{
    public SemConexao(string mensagem, Exception? interna = null) : base(mensagem, interna)
    {
    }
}

/// <summary>Cliente HTTP da guarita (sincronizacao e login). Faz login sozinho quando o servidor responde 401.</summary>
public class ApiCliente
{
    private readonly HttpClient _http;
    private LoginRequest? _credenciais;

    /// <summary>Quanto o relogio do servidor esta adiantado (+) ou atrasado (-) em relacao a esta maquina.
    /// Atualizado a cada resposta que traz a data do servidor.</summary>
    public TimeSpan DiferencaRelogio { get; private set; }

    /// <summary>Aviso de licenca que o servidor mandou (no login ou no cabecalho X-Licenca-Aviso).</summary>
    public string? AvisoLicenca { get; private set; }

    public ApiCliente(HttpClient http)
    {
        _http = http;
        // HttpClient only accepts a Timeout before its first request, so the client passed in must
        // not have been used yet. This overrides any timeout the caller set.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public static ApiCliente Criar(string servidorUrl) => new(new HttpClient { BaseAddress = new Uri(servidorUrl.TrimEnd('/') + "/") });

    /// <summary>Loga e guarda as credenciais para renovar automaticamente depois</summary>
    public async Task<LoginResponse> EntrarAsync(LoginRequest req, CancellationToken ct = default)
    {
        // Login does not retry on 401, since there it means wrong credentials. Ler throws before
        // the credentials below are stored, so a failed login keeps the previous ones.
        var resp = await Ler<LoginResponse>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/auth/login") { Content = JsonContent.Create(req, options: BancoLocal.Json) }, false, ct), ct);
        _credenciais = req;
        // O servidor devolve um token, mandado como Bearer nas proximas requisicoes
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", resp.Token);
        AvisoLicenca = resp.AvisoLicenca;
        return resp;
    }

    /// <summary>Abandona as credenciais guardadas e o token das proximas requisicoes</summary>
    public void Sair()
    {
        _credenciais = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    public async Task<RespostaSyncDownload> BaixarAsync(DateTime? desde, CancellationToken ct = default)
    {
        var url = desde == null
            ? "api/sync"
            : "api/sync?desde=" + Uri.EscapeDataString(desde.Value.ToUniversalTime().ToString("O"));
        return await Ler<RespostaSyncDownload>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Get, url), true, ct), ct);
    }

    public async Task<RespostaSyncUpload> EnviarPacoteAsync(PacoteSync pacote, CancellationToken ct = default)
        => await Ler<RespostaSyncUpload>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/sync") { Content = JsonContent.Create(pacote, options: BancoLocal.Json) }, true, ct), ct);

    /// <summary>Sobe a foto de um morador (ou da guarita) para o servidor</summary>
    public async Task EnviarFotoAsync(Guid id, byte[] jpeg, CancellationToken ct = default)
    {
        var resp = await EnviarAsync(() =>
        {
            var content = new ByteArrayContent(jpeg);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            return new HttpRequestMessage(HttpMethod.Put, $"api/fotos/{id}") { Content = content };
        }, true, ct);
        if (!resp.IsSuccessStatusCode) await Ler<object>(resp, ct);
    }

    /// <summary>Baixa a foto do servidor; nulo quando ele nao tem</summary>
    public async Task<byte[]?> BaixarFotoAsync(Guid id, CancellationToken ct = default)
    {
        var resp = await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Get, $"api/fotos/{id}"), true, ct);
        // A 404 here means the server has no photo, so it is checked before the generic error
        // path.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) await Ler<object>(resp, ct);
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    // ---------- Usuarios ----------

    public async Task<List<UsuarioDto>> ListarUsuariosAsync(CancellationToken ct = default)
        => await Ler<List<UsuarioDto>>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/usuarios"), true, ct), ct);

    /// <summary>Direto ao servidor, online: um usuario novo precisa valer na hora, em qualquer guarita</summary>
    public async Task<UsuarioDto> CriarUsuarioAsync(NovoUsuarioRequest req, CancellationToken ct = default)
        => await Ler<UsuarioDto>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/usuarios") { Content = JsonContent.Create(req, options: BancoLocal.Json) }, true, ct), ct);

    /// <summary>Altera o usuario direto no servidor, online</summary>
    public async Task<UsuarioDto> AlterarUsuarioAsync(Guid id, AlterarUsuarioRequest req, CancellationToken ct = default)
        => await Ler<UsuarioDto>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Put, $"api/usuarios/{id}") { Content = JsonContent.Create(req, options: BancoLocal.Json) }, true, ct), ct);

    // ---------- Guaritas (direto no servidor, online) ----------

    public async Task<List<GuaritaDto>> ListarGuaritasAsync(CancellationToken ct = default)
        => await Ler<List<GuaritaDto>>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/guaritas"), true, ct), ct);

    public async Task<GuaritaCriadaResponse> CriarGuaritaAsync(string nome, CancellationToken ct = default)
        => await Ler<GuaritaCriadaResponse>(await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/guaritas") { Content = JsonContent.Create(new GuaritaDto(Guid.Empty, nome, true), options: BancoLocal.Json) }, true, ct), ct);

    public async Task RevogarGuaritaAsync(Guid id, CancellationToken ct = default)
    {
        var resp = await EnviarAsync(() => new HttpRequestMessage(HttpMethod.Delete, $"api/guaritas/{id}"), true, ct);
        if (!resp.IsSuccessStatusCode) await Ler<object>(resp, ct);
    }

    /// <summary>
    /// Takes a factory, not a message, because an HttpRequestMessage cannot be sent twice; the
    /// retry after a 401 needs a fresh one. The retry passes false, so a request is re-sent at most
    /// once.
    /// </summary>
    private async Task<HttpResponseMessage> EnviarAsync(Func<HttpRequestMessage> criar, bool tentarReentrar, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(criar(), ct);
        }
        catch (HttpRequestException ex) { throw new SemConexao("Sem conexão com o servidor.", ex); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new SemConexao("O servidor demorou para responder.", ex); }

        // A resposta traz a data do servidor: o relogio desta maquina nao e confiavel, e a
        // sincronizacao precisa dessa diferenca para acertar o seu carimbo de horario
        if (resp.Headers.Date is { } data) DiferencaRelogio = data.UtcDateTime - DateTime.UtcNow;
        // Replaces any warning received at login, keeping only the first header value.
        if (resp.Headers.TryGetValues("X-Licenca-Aviso", out var avisos))
            AvisoLicenca = avisos.FirstOrDefault();
        // Once Sair has run there are no credentials, so a 401 goes back to Ler and becomes
        // ErroServidor.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && tentarReentrar && _credenciais != null)
        {
            // EntrarAsync sends with tentarReentrar false, so a rejected login throws ErroServidor
            // here instead of looping.
            await EntrarAsync(_credenciais, ct);
            return await EnviarAsync(criar, false, ct);
        }
        return resp;
    }

    /// <summary>
    /// Never returns on a non-success status. Callers that only care about failure call
    /// Ler&lt;object&gt; just to get the exception.
    /// </summary>
    private static async Task<T?> Ler<T>(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode)
            return await r.Content.ReadFromJsonAsync<T>(BancoLocal.Json, ct);
        var mensagem = $"Erro {(int)r.StatusCode} no servidor.";
        try
        {
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("erro", out var erro)) mensagem = erro.GetString() ?? mensagem;
        }
        catch (JsonException) { }

        // Erro do lado do servidor (5xx) e transitorio, tratado como falta de conexao
        if ((int)r.StatusCode >= 500)
            throw new SemConexao(mensagem);

        throw new ErroServidor(r.StatusCode, mensagem);
    }
}
