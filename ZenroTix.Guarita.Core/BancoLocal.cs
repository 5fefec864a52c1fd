/*
 * Keeps the guard post's data in a single SQLite file and runs every statement through Executar
 * and Consultar under one lock on one shared connection. Synchronizable records are stored as JSON
 * rows keyed by type name and id, with a timestamp and a deletion flag. Salvar applies the
 * newer-or-equal rule before overwriting a row. Enfileirar builds an outbound queue that LerFila
 * reads oldest first and RemoverDaFila clears after dispatch. Small key-value tables hold metadata
 * and controller state, and operator credentials are kept as salted PBKDF2 hashes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>Armazenamento local da guarita: registros, fila, estado da controladora,
/// fila de fotos, credenciais de operadores e metadados — em SQLite. Alimenta o acesso no
/// portão mesmo sem conectividade e sustenta a replicação em duas vias.</summary>
public sealed class BancoLocal : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and enums are written as strings. Every
    /// JSON read and write in this class uses these options, so stored rows are only read back
    /// correctly with them.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SqliteConnection _con;
    /// <summary>
    /// Monitor locks are reentrant, so Salvar can hold this lock and still call Consultar and
    /// Executar on the same thread.
    /// </summary>
    private readonly object _trava = new();

    public BancoLocal(string arquivo)
    {
        var pasta = Path.GetDirectoryName(arquivo);
        // GetDirectoryName returns an empty string for a bare file name, so no folder is created
        // in that case.
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        _con = new SqliteConnection($"Data Source={arquivo}");
        _con.Open();
        // Each table is created only if absent, so reopening an existing file keeps its data.
        Executar("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS registros (
                tipo TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL,
                atualizado_em TEXT NOT NULL, excluido INTEGER NOT NULL, PRIMARY KEY (tipo, id));
            CREATE TABLE IF NOT EXISTS fila (
                seq INTEGER PRIMARY KEY AUTOINCREMENT, tipo TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS meta (chave TEXT PRIMARY KEY, valor TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS controladora (chave TEXT PRIMARY KEY, estado TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS fotos_pendentes (id TEXT PRIMARY KEY);
            CREATE TABLE IF NOT EXISTS usuarios (
                login TEXT PRIMARY KEY, usuario_json TEXT NOT NULL, sal TEXT NOT NULL, hash TEXT NOT NULL);
            """);
    }

    private void Executar(string sql, params (string nome, object? valor)[] parametros)
    {
        lock (_trava)
        {
            using var cmd = _con.CreateCommand();
            cmd.CommandText = sql;
            // A null value is bound as DBNull so that SQLite receives NULL.
            foreach (var (nome, valor) in parametros) cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows are copied into a list while the lock is held, so the reader is closed before another
    /// thread can use the connection.
    /// </summary>
    private List<T> Consultar<T>(string sql, Func<SqliteDataReader, T> ler, params (string nome, object? valor)[] parametros)
    {
        lock (_trava)
        {
            using var cmd = _con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (nome, valor) in parametros) cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            var lista = new List<T>();
            while (r.Read()) lista.Add(ler(r));
            return lista;
        }
    }

    /// <summary>
    /// The key is the short type name only, so two types with the same name in different namespaces
    /// would share rows.
    /// </summary>
    private static string Tipo<T>() => typeof(T).Name;

    /// <summary>Grava o registro conforme a regra do antifluxo: só substitui o local se a
    /// versão que chega tem o mesmo <see cref="ISincronizavel.AtualizadoEm"/> ou mais recente.</summary>
    public bool Salvar<T>(T dto) where T : ISincronizavel
    {
        lock (_trava)
        {
            // When there is no row, FirstOrDefault yields default(DateTime). RoundtripKind keeps
            // the UTC kind of the stored "O" string.
            var versao = Consultar<DateTime>("SELECT atualizado_em FROM registros WHERE tipo=$t AND id=$i",
                r => DateTime.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind),
                ("$t", Tipo<T>()), ("$i", dto.Id.ToString())).FirstOrDefault();
            // An equal timestamp still overwrites. For example, if the stored value is 10:00, an
            // incoming 09:59 returns false and an incoming 10:00 replaces the row.
            if (versao != default && versao > dto.AtualizadoEm) return false;
            // Deleted records stay in the table with excluido=1, so the deletion itself can be
            // replicated.
            Executar(
                """
                INSERT INTO registros (tipo, id, json, atualizado_em, excluido) VALUES ($t, $i, $j, $a, $e)
                ON CONFLICT (tipo, id) DO UPDATE SET json=$j, atualizado_em=$a, excluido=$e
                """,
                ("$t", Tipo<T>()), ("$i", dto.Id.ToString()), ("$j", JsonSerializer.Serialize(dto, Json)),
                ("$a", dto.AtualizadoEm.ToUniversalTime().ToString("O")), ("$e", dto.Excluido ? 1 : 0));
            return true;
        }
    }

    /// <summary>
    /// Rows marked as deleted are left out.
    /// </summary>
    public List<T> Listar<T>() => Consultar<T>(
        "SELECT json FROM registros WHERE tipo=$t AND excluido=0",
        r => JsonSerializer.Deserialize<T>(r.GetString(0), Json)!, ("$t", Tipo<T>()));

    /// <summary>Todos os registros, inclusive os excluídos — para exportar o acervo inteiro na sincronização.</summary>
    public List<T> ListarTodos<T>() => Consultar<T>(
        "SELECT json FROM registros WHERE tipo=$t",
        r => JsonSerializer.Deserialize<T>(r.GetString(0), Json)!, ("$t", Tipo<T>()));

    public Dictionary<string, string> EstadoControladora() =>
        Consultar<(string c, string e)>("SELECT chave, estado FROM controladora", r => (r.GetString(0), r.GetString(1)))
            .ToDictionary(x => x.c, x => x.e);

    public void GravarEstadoControladora(string chave, string estado) => Executar(
        "INSERT INTO controladora (chave, estado) VALUES ($c, $e) ON CONFLICT (chave) DO UPDATE SET estado=$e",
        ("$c", chave), ("$e", estado));

    /// <summary>
    /// Returns null when the id is missing or the record is marked as deleted.
    /// </summary>
    public T? Obter<T>(Guid id) where T : class =>
        Consultar<T>("SELECT json FROM registros WHERE tipo=$t AND id=$i AND excluido=0",
            r => JsonSerializer.Deserialize<T>(r.GetString(0), Json)!, ("$t", Tipo<T>()), ("$i", id.ToString())).FirstOrDefault();

    /// <summary>Enfileira uma alteração para ser despachada à nuvem assim que houver
    /// conectividade. Se já existe item pendente para o mesmo registro, o novo o substitui.</summary>
    public void Enfileirar<T>(T dto) where T : ISincronizavel
    {
        // Deleting first and then inserting gives the replacement a new, higher seq, so it moves
        // to the end of the queue.
        Executar("DELETE FROM fila WHERE tipo=$t AND id=$i", ("$t", Tipo<T>()), ("$i", dto.Id.ToString()));
        Executar("INSERT INTO fila (tipo, id, json) VALUES ($t, $i, $j)",
            ("$t", Tipo<T>()), ("$i", dto.Id.ToString()), ("$j", JsonSerializer.Serialize(dto, Json)));
    }

    /// <summary>
    /// Items come back in seq order, up to maximo. They stay in the queue until RemoverDaFila is
    /// called with their seq values.
    /// </summary>
    public List<ItemFila> LerFila(int maximo = 1000) => Consultar<ItemFila>(
        "SELECT seq, tipo, json FROM fila ORDER BY seq LIMIT $m",
        r => new ItemFila(r.GetInt64(0), r.GetString(1), r.GetString(2)), ("$m", maximo));

    public int TamanhoFila() => Consultar<int>("SELECT COUNT(*) FROM fila", r => r.GetInt32(0)).First();

    public void RemoverDaFila(IEnumerable<long> seqs)
    {
        // Each seq runs its own DELETE, and a seq that is not present changes nothing.
        foreach (var s in seqs) Executar("DELETE FROM fila WHERE seq=$s", ("$s", s));
    }

    /// <summary>
    /// INSERT OR IGNORE makes marking the same photo twice harmless.
    /// </summary>
    public void MarcarFotoPendente(Guid id) => Executar("INSERT OR IGNORE INTO fotos_pendentes (id) VALUES ($i)", ("$i", id.ToString()));

    public List<Guid> FotosPendentes() => Consultar("SELECT id FROM fotos_pendentes", r => Guid.Parse(r.GetString(0)));

    public void RemoverFotoPendente(Guid id) => Executar("DELETE FROM fotos_pendentes WHERE id=$i", ("$i", id.ToString()));

    public string? LerMeta(string chave)
        => Consultar<string>("SELECT valor FROM meta WHERE chave=$c", r => r.GetString(0), ("$c", chave)).FirstOrDefault();

    public void GravarMeta(string chave, string valor) => Executar(
        "INSERT INTO meta (chave, valor) VALUES ($c, $v) ON CONFLICT (chave) DO UPDATE SET valor=$v",
        ("$c", chave), ("$v", valor));

    public record ItemFila(long Seq, string Tipo, string Json);

    /// <summary>Lembra um operador já autenticado online, com a senha guardada apenas em
    /// PBKDF2-SHA256 (100 mil iterações + sal) — verificável offline, mas sem armazenar a senha.</summary>
    public void LembrarUsuario(UsuarioDto usuario, string senha)
    {
        // A fresh 16-byte salt is generated on every call, so remembering an operator again
        // replaces both the salt and the hash.
        var sal = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(senha, sal, 100_000,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        Executar(
            """
            INSERT INTO usuarios (login, usuario_json, sal, hash) VALUES ($l, $u, $s, $h)
            ON CONFLICT (login) DO UPDATE SET usuario_json=$u, sal=$s, hash=$h
            """,
            ("$l", usuario.Login), ("$u", JsonSerializer.Serialize(usuario, Json)),
            ("$s", Convert.ToBase64String(sal)), ("$h", Convert.ToBase64String(hash)));
    }

    /// <summary>Confere o login e a senha contra as credenciais que ficaram salvas na guarita.
    /// Devolve o operador só se ele existir, estiver ativo e a senha bater.</summary>
    public UsuarioDto? ConferirUsuarioOffline(string login, string senha)
    {
        var linha = Consultar(
            "SELECT usuario_json, sal, hash FROM usuarios WHERE login=$l",
            r => (Json: r.GetString(0), Sal: r.GetString(1), Hash: r.GetString(2)),
            ("$l", login.Trim().ToLowerInvariant())).FirstOrDefault();
        // With no row, FirstOrDefault returns the default tuple, whose Json is null.
        if (linha.Json is null) return null;
        // The iteration count, hash algorithm and 32-byte length must match LembrarUsuario, or no
        // password will ever match.
        var calculado = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(senha, Convert.FromBase64String(linha.Sal),
            100_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        // FixedTimeEquals takes the same time wherever the bytes differ.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(calculado, Convert.FromBase64String(linha.Hash)))
            return null;
        var usuario = JsonSerializer.Deserialize<UsuarioDto>(linha.Json, Json);
        // An inactive operator gets null even when the password is correct.
        return usuario is { Ativo: true } ? usuario : null;
    }

    /// <summary>
    /// Closes the connection, so the instance cannot be used afterwards.
    /// </summary>
    public void Dispose() => _con.Dispose();
}
