// STAND-IN: a controladora Nice MG3000 é um equipamento que esta máquina não tem. Este programa
// sobe o simulador do próprio projeto (ZenroTix.Nice.SimuladorMG3000) em 127.0.0.1 na porta dada
// e lê comandos, um por linha, para fazer o lado do equipamento (ajuda: "ajuda").
// Uso: dotnet run --project stubs/Controladora -- 9000
using ZenroTix.Nice;

var porta = args.Length > 0 ? int.Parse(args[0]) : 9000;
await using var sim = new SimuladorMG3000(porta);
Console.WriteLine($"MG3000 simulada em 127.0.0.1:{sim.Porta}. Digite \"ajuda\" para ver os comandos.");

const string Ajuda = """
    listar                                             dispositivos gravados e saídas acionadas
    gravar <tipo> <serial hex> <bloco> <unidade> [placa|-] [rótulo]
                                                       grava um dispositivo como no painel da controladora
    tocar <tipo> <serial hex> [receptor]               aciona o dispositivo num receptor: o gravado gera o
                                                       evento de acesso; o não gravado, a leitura 0x2A
    panico [receptor]                                  evento de pânico
    sair
    tipos: controle, tagativo, cartao, tagpassivo
    """;

TipoDispositivo Tipo(string t) => t.ToLowerInvariant() switch
{
    "controle" => TipoDispositivo.ControleRemoto,
    "tagativo" => TipoDispositivo.TagAtivo,
    "cartao" or "cartão" => TipoDispositivo.Cartao,
    "tagpassivo" => TipoDispositivo.TagPassivo,
    _ => throw new ArgumentException($"Tipo \"{t}\" desconhecido.")
};

uint Serial(string s) => Convert.ToUInt32(s, 16);

while (Console.ReadLine() is { } linha)
{
    var p = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 0) continue;
    try
    {
        switch (p[0].ToLowerInvariant())
        {
            case "listar":
                foreach (var d in sim.Dispositivos.Values.ToList())
                    Console.WriteLine($"  {d.Tipo} {d.Serial:X}  bloco {Protocolo.BlocoParaTexto(d.Bloco)}  unidade {d.Unidade}  " +
                                      $"receptores {d.Receptores:X2}  {d.Placa}  {d.Rotulo}");
                Console.WriteLine($"  {sim.Dispositivos.Count} dispositivo(s)");
                lock (sim.Acionamentos)
                    foreach (var a in sim.Acionamentos)
                        Console.WriteLine($"  saída {a.Id} acionada no receptor {a.Receptor} ({a.Tipo})");
                break;
            case "gravar" when p.Length >= 5:
                var novo = new DispositivoMG3000
                {
                    Tipo = Tipo(p[1]), Serial = Serial(p[2]), Bloco = Protocolo.BlocoDeTexto(p[3]), Unidade = int.Parse(p[4]),
                    Placa = p.Length > 5 && p[5] != "-" ? p[5].ToUpperInvariant() : "",
                    Rotulo = string.Join(' ', p.Skip(6))
                };
                sim.Dispositivos[(novo.Tipo, novo.Serial)] = novo;
                Console.WriteLine($"  gravado: {novo.Tipo} {novo.Serial:X}");
                break;
            case "tocar" when p.Length >= 3:
                var receptor = p.Length > 3 ? int.Parse(p[3]) : 1;
                if (sim.Dispositivos.TryGetValue((Tipo(p[1]), Serial(p[2])), out var gravado))
                {
                    await sim.SimularAcessoAsync(gravado, receptor);
                    Console.WriteLine("  evento de acesso enviado");
                }
                else
                {
                    await sim.SimularNaoCadastradoAsync(Tipo(p[1]), Serial(p[2]));
                    Console.WriteLine("  leitura de dispositivo não gravado enviada (0x2A)");
                }
                break;
            case "panico":
                var agora = DateTime.Now;
                var r = p.Length > 1 ? int.Parse(p[1]) : 1;
                await sim.EmitirEventoAsync([(byte)TipoEvento.Panico << 4, 0, 0, 0,
                    Protocolo.ParaBcd(agora.Hour), Protocolo.ParaBcd(agora.Minute), Protocolo.ParaBcd(agora.Second),
                    Protocolo.ParaBcd(agora.Day), Protocolo.ParaBcd(agora.Month), Protocolo.ParaBcd(agora.Year % 100),
                    (byte)((byte)TipoDispositivo.ControleRemoto << 4 | (r - 1)), 0, 0, 0, 0, 0]);
                Console.WriteLine("  pânico enviado");
                break;
            case "sair":
                return;
            default:
                Console.WriteLine(Ajuda);
                break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
    {
        Console.WriteLine("  " + e.Message);
    }
}

// Sem entrada (rodando ao fundo): segue atendendo até ser encerrado.
await Task.Delay(Timeout.Infinite);
