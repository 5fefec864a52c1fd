using System.Text.Json;
using ZenroTix.Nice;

namespace ZenroTix.Guarita.Core;

public record Configuracao
{
    /// <summary>
    /// Default options write property names as declared, unlike BancoLocal.Json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Endereço do servidor na internet, quando houver. Vazio na rede local.</summary>
    public string ServidorUrl { get; init; } = "https://servidor.example";

    /// <summary>O <c>codigo</c> do condominio no servidor.</summary>
    public string CodigoCondominio { get; init; } = "";

    /// <summary>Chave de API da guarita — tela da Portaria &gt; Guaritas.</summary>
    public string ChaveGuarita { get; init; } = "";

    /// <summary>Se a guarita abre o portão pela controladora Nice, direto da rede local.</summary>
    public bool UsarControladora { get; init; }

    public string IpControladora { get; init; } = "192.168.0.10";

    public int PortaControladora { get; init; } = 9000;

    public int SegundosEntreSincronizacoes { get; init; } = 10;

    /// <summary>Os botões grandes da tela da guarita.</summary>
    public List<BotaoPortao> Botoes { get; init; } = new()
    {
        new("Portão social"),
        new("Portão garagem", Saida: 2)
    };

    public static string PastaPadrao =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenroTix");

    public static Configuracao Carregar(string pasta)
    {
        var caminho = Path.Combine(pasta, "config.json");
        // A missing file or malformed JSON gives all defaults. Other I/O errors still propagate.
        if (!File.Exists(caminho)) return new Configuracao();
        try
        {
            // Properties absent from the file keep their initializer values. A file holding only
            // null also gives defaults.
            return JsonSerializer.Deserialize<Configuracao>(File.ReadAllText(caminho), Json)
                   ?? new Configuracao();
        }
        catch (JsonException)
        {
            return new Configuracao();
        }
    }

    public void Salvar(string pasta)
    {
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "config.json"), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Tem o mínimo para conseguir falar com a central.</summary>
    public bool Completa => !string.IsNullOrWhiteSpace(ServidorUrl)
                            && !string.IsNullOrWhiteSpace(CodigoCondominio);
}
