// STAND-IN: servidor central de mentira para a guarita ZenroTix. O servidor de verdade não está
// neste repositório; este faz o mesmo trabalho em memória (login e licença, sincronização por
// cursor, fotos, usuários e guaritas), a partir dos dados iniciais de dados.json.
// Uso: dotnet run --project stubs/Servidor -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenroTix.Shared;

namespace ZenroTix.Servidor;

public record UsuarioInicial(string Login, string Senha, string Nome, Perfil Perfil);

public record DadosIniciais(CondominioDto Condominio, List<UsuarioInicial> Usuarios);

public static class ServidorCentral
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static Task Main(string[] args) => Criar(args).RunAsync();

    /// <summary>Monta o servidor; sem <paramref name="dados"/>, lê o dados.json ao lado do programa.</summary>
    public static WebApplication Criar(string[] args, DadosIniciais? dados = null)
    {
        dados ??= JsonSerializer.Deserialize<DadosIniciais>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")), Json)!;
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // X-Licenca-Aviso leva acentos: em Latin-1, que é como o HttpClient lê os cabeçalhos
        builder.WebHost.ConfigureKestrel(k => k.ResponseHeaderEncodingSelector = _ => System.Text.Encoding.Latin1);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        new Estado(dados).Mapear(app);
        return app;
    }
}

internal sealed class Estado
{
    private record Usuario(UsuarioDto Dto, string Senha);
    private record Guarita(GuaritaDto Dto, string Chave);
    private record Acesso(Guid UsuarioId, Guid? GuaritaId, DateTime ExpiraEm);
    private record Registro(ISincronizavel Dto, DateTime RecebidoEm);

    private readonly object _trava = new();
    private readonly CondominioDto _condominio;
    private readonly Dictionary<Guid, Usuario> _usuarios = new();
    private readonly Dictionary<Guid, Guarita> _guaritas = new();
    private readonly Dictionary<string, Acesso> _tokens = new();
    private readonly Dictionary<(Type, Guid), Registro> _registros = new();
    private readonly Dictionary<Guid, byte[]> _fotos = new();
    private DateTime _ultimoAgora;

    public Estado(DadosIniciais dados)
    {
        _condominio = dados.Condominio;
        foreach (var u in dados.Usuarios)
        {
            var dto = new UsuarioDto(Guid.NewGuid(), u.Nome, u.Login.Trim().ToLowerInvariant(), u.Perfil, true);
            _usuarios[dto.Id] = new Usuario(dto, u.Senha);
        }
    }

    private static IResult Erro(int status, string mensagem) => Results.Json(new { erro = mensagem }, statusCode: status);

    /// <summary>Relógio do servidor, sempre crescente: o cursor da sincronização depende disso.</summary>
    private DateTime Agora()
    {
        var agora = DateTime.UtcNow;
        _ultimoAgora = agora > _ultimoAgora ? agora : _ultimoAgora.AddTicks(1);
        return _ultimoAgora;
    }

    /// <summary>Recusa da licença (403) ou nulo; o aviso vai no login e no cabeçalho X-Licenca-Aviso.</summary>
    private string? RecusaLicenca()
    {
        if (_condominio.StatusLicenca is StatusLicenca.Suspensa or StatusLicenca.Cancelada)
            return $"Licença {(_condominio.StatusLicenca == StatusLicenca.Suspensa ? "suspensa" : "cancelada")}. Fale com a ZenroTix.";
        return _condominio.LicencaValidaAte is { } ate && ate.Date < DateTime.UtcNow.Date
            ? $"Licença vencida em {ate:dd/MM/yyyy}. Fale com a ZenroTix."
            : null;
    }

    private string? AvisoLicenca()
    {
        var ate = _condominio.LicencaValidaAte;
        if (_condominio.StatusLicenca == StatusLicenca.Teste)
            return ate is null ? "Licença de teste." : $"Licença de teste, válida até {ate:dd/MM/yyyy}.";
        return ate is { } d && d.Date <= DateTime.UtcNow.Date.AddDays(15) ? $"A licença vence em {d:dd/MM/yyyy}. Renove para não parar." : null;
    }

    public void Mapear(WebApplication app)
    {
        app.Use(async (ctx, proximo) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api/auth/login")) { await proximo(ctx); return; }
            var cabecalho = ctx.Request.Headers.Authorization.ToString();
            var token = cabecalho.StartsWith("Bearer ") ? cabecalho[7..].Trim() : "";
            lock (_trava)
            {
                if (!_tokens.TryGetValue(token, out var acesso) || acesso.ExpiraEm < DateTime.UtcNow)
                    token = "";
                else
                {
                    ctx.Items["usuario"] = _usuarios[acesso.UsuarioId].Dto;
                    if (acesso.GuaritaId is { } g)
                        _guaritas[g] = _guaritas[g] with { Dto = _guaritas[g].Dto with { UltimoContato = DateTime.UtcNow } };
                    if (AvisoLicenca() is { } aviso) ctx.Response.Headers["X-Licenca-Aviso"] = aviso;
                }
            }
            if (token == "") { await Erro(401, "Sessão expirada. Entre de novo.").ExecuteAsync(ctx); return; }
            await proximo(ctx);
        });

        app.MapPost("/api/auth/login", (LoginRequest req) =>
        {
            lock (_trava)
            {
                var login = (req.Login ?? "").Trim().ToLowerInvariant();
                var usuario = _usuarios.Values.FirstOrDefault(u => u.Dto.Login == login);
                if (!string.Equals(req.CodigoCondominio?.Trim(), _condominio.Codigo, StringComparison.OrdinalIgnoreCase)
                    || usuario is null || !usuario.Dto.Ativo || usuario.Senha != req.Senha)
                    return Erro(401, "Usuário ou senha inválidos.");
                Guid? guaritaId = null;
                if (!string.IsNullOrWhiteSpace(req.ChaveGuarita))
                {
                    var guarita = _guaritas.Values.FirstOrDefault(g => g.Dto.Ativa && g.Chave == req.ChaveGuarita.Trim());
                    if (guarita is null) return Erro(401, "Chave da guarita inválida ou revogada.");
                    guaritaId = guarita.Dto.Id;
                }
                if (RecusaLicenca() is { } recusa) return Erro(403, recusa);

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var expira = DateTime.UtcNow.AddHours(12);
                _tokens[token] = new Acesso(usuario.Dto.Id, guaritaId, expira);
                return Results.Ok(new LoginResponse(token, expira, usuario.Dto, _condominio.Nome, guaritaId, AvisoLicenca()));
            }
        });

        app.MapGet("/api/sync", (DateTime? desde) =>
        {
            lock (_trava)
            {
                var d = desde?.ToUniversalTime();
                List<T> Lista<T>() => _registros.Values
                    .Where(r => r.Dto is T && (d is null || r.RecebidoEm > d)).Select(r => (T)r.Dto).ToList();
                var pacote = new PacoteSync
                {
                    Blocos = Lista<BlocoDto>(), Unidades = Lista<UnidadeDto>(), Moradores = Lista<MoradorDto>(),
                    Veiculos = Lista<VeiculoDto>(), Visitantes = Lista<VisitanteDto>(),
                    AcessosVisitantes = Lista<AcessoVisitanteDto>(), Domesticos = Lista<DomesticoDto>(),
                    AcessosDomesticos = Lista<AcessoDomesticoDto>(), Correspondencias = Lista<CorrespondenciaDto>(),
                    Dispositivos = Lista<DispositivoAcessoDto>()
                };
                return Results.Ok(new RespostaSyncDownload(pacote, Agora()));
            }
        });

        app.MapPost("/api/sync", (PacoteSync p) =>
        {
            lock (_trava)
            {
                int aplicados = 0, antigos = 0;
                var erros = new List<string>();
                void Gravar<T>(List<T> lista) where T : ISincronizavel
                {
                    foreach (var dto in lista)
                    {
                        if (dto.Id == Guid.Empty) { erros.Add($"{typeof(T).Name} sem Id."); continue; }
                        if (_registros.TryGetValue((typeof(T), dto.Id), out var atual) && atual.Dto.AtualizadoEm > dto.AtualizadoEm)
                        { antigos++; continue; }
                        _registros[(typeof(T), dto.Id)] = new Registro(dto, Agora());
                        aplicados++;
                    }
                }
                Gravar(p.Blocos); Gravar(p.Unidades); Gravar(p.Moradores); Gravar(p.Veiculos); Gravar(p.Visitantes);
                Gravar(p.AcessosVisitantes); Gravar(p.Domesticos); Gravar(p.AcessosDomesticos);
                Gravar(p.Correspondencias); Gravar(p.Dispositivos);
                return Results.Ok(new RespostaSyncUpload(aplicados, antigos, erros));
            }
        });

        app.MapPut("/api/fotos/{id:guid}", async (Guid id, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            var jpeg = ms.ToArray();
            if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF)
                return Erro(400, "A foto precisa ser um JPEG.");
            lock (_trava) _fotos[id] = jpeg;
            return Results.Ok();
        });

        app.MapGet("/api/fotos/{id:guid}", (Guid id) =>
        {
            lock (_trava)
                return _fotos.TryGetValue(id, out var jpeg) ? Results.File(jpeg, "image/jpeg") : Erro(404, "Foto não encontrada.");
        });

        // Usuários e guaritas: só o síndico ou o administrador.
        IResult? Proibido(HttpContext ctx) =>
            ctx.Items["usuario"] is UsuarioDto { Perfil: Perfil.Sindico or Perfil.Administrador } ? null
                : Erro(403, "Só o síndico ou o administrador pode gerenciar usuários e guaritas.");

        app.MapGet("/api/usuarios", (HttpContext ctx) =>
        {
            lock (_trava) return Proibido(ctx) ?? Results.Ok(_usuarios.Values.Select(u => u.Dto).OrderBy(u => u.Nome).ToList());
        });

        app.MapPost("/api/usuarios", (HttpContext ctx, NovoUsuarioRequest req) =>
        {
            lock (_trava)
            {
                if (Proibido(ctx) is { } proibido) return proibido;
                var login = (req.Login ?? "").Trim().ToLowerInvariant();
                if (login.Length == 0 || string.IsNullOrWhiteSpace(req.Nome)) return Erro(400, "Preencha o nome e o login.");
                if (string.IsNullOrEmpty(req.Senha)) return Erro(400, "Informe a senha do novo usuário.");
                if (_usuarios.Values.Any(u => u.Dto.Login == login)) return Erro(400, $"O login {login} já existe.");
                var dto = new UsuarioDto(Guid.NewGuid(), req.Nome.Trim(), login, req.Perfil, true);
                _usuarios[dto.Id] = new Usuario(dto, req.Senha);
                return Results.Ok(dto);
            }
        });

        app.MapPut("/api/usuarios/{id:guid}", (HttpContext ctx, Guid id, AlterarUsuarioRequest req) =>
        {
            lock (_trava)
            {
                if (Proibido(ctx) is { } proibido) return proibido;
                if (!_usuarios.TryGetValue(id, out var u)) return Erro(404, "Usuário não encontrado.");
                if (string.IsNullOrWhiteSpace(req.Nome)) return Erro(400, "Preencha o nome.");
                var dto = u.Dto with { Nome = req.Nome.Trim(), Perfil = req.Perfil, Ativo = req.Ativo };
                _usuarios[id] = new Usuario(dto, req.NovaSenha ?? u.Senha);
                return Results.Ok(dto);
            }
        });

        app.MapGet("/api/guaritas", (HttpContext ctx) =>
        {
            lock (_trava) return Proibido(ctx) ?? Results.Ok(_guaritas.Values.Select(g => g.Dto).OrderBy(g => g.Nome).ToList());
        });

        app.MapPost("/api/guaritas", (HttpContext ctx, GuaritaDto req) =>
        {
            lock (_trava)
            {
                if (Proibido(ctx) is { } proibido) return proibido;
                if (string.IsNullOrWhiteSpace(req.Nome)) return Erro(400, "Preencha o nome da guarita.");
                if (_guaritas.Values.Count(g => g.Dto.Ativa) >= _condominio.MaxGuaritas)
                    return Erro(400, $"A licença permite {_condominio.MaxGuaritas} guarita(s) ativa(s). Revogue uma antes.");
                var dto = new GuaritaDto(Guid.NewGuid(), req.Nome.Trim(), true);
                var chave = "pt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _guaritas[dto.Id] = new Guarita(dto, chave);
                return Results.Ok(new GuaritaCriadaResponse(dto, chave));
            }
        });

        app.MapDelete("/api/guaritas/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (_trava)
            {
                if (Proibido(ctx) is { } proibido) return proibido;
                if (!_guaritas.TryGetValue(id, out var g)) return Erro(404, "Guarita não encontrada.");
                _guaritas[id] = g with { Dto = g.Dto with { Ativa = false } };
                return Results.Ok();
            }
        });
    }
}
