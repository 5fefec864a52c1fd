/*
 * Tests the guard-post session core against a real central server started for each test. They
 * cover an online login remembered for offline entry, sync between two posts where the newest
 * change wins, local sync failures reported in the status, and automatic controller reconnection.
 * They also cover visitor and mail flows with their refusals, pushing devices to and importing
 * them from the controller simulator, and translating controller events, including dropping a
 * repeated read. Each test builds its own environment, server and folders, so nothing is shared
 * between tests.
 */
using ZenroTix.Guarita.Core;
using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Tests;

public class NucleoTestes
{
    [Fact]
    public async Task Login_online_lembra_o_operador_para_entrar_sem_internet()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var pasta = Ambiente.NovaPasta();
        // The same folder is reused by later logins, so the offline attempts can find the
        // credentials this online login stored.
        var online = await amb.EntrarAsync(pasta);
        // The seeded account is a manager of the named condo, and this login reached the server.
        Assert.Equal((Perfil.Sindico, "Residencial das Flores", false),
            (online.Usuario!.Perfil, online.NomeCondominio, online.EntrouSemInternet));
        // A wrong password checked by the live server surfaces as ErroServidor.
        await Assert.ThrowsAsync<ErroServidor>(() => amb.EntrarAsync(pasta, senha: "errada"));

        // Pointing the URL at a free port makes the server unreachable and forces the offline
        // path. The upper-case login still matches the remembered user.
        var semServidor = amb.Config() with { ServidorUrl = $"http://127.0.0.1:{Ambiente.PortaLivre()}" };
        var offline = await amb.EntrarAsync(pasta, login: "SINDICO", config: semServidor);
        Assert.True(offline.EntrouSemInternet);
        // The same user id shows that the offline login resolved to the remembered user.
        Assert.Equal(online.Usuario.Id, offline.Usuario!.Id);
        // Offline, a wrong password is refused with InvalidOperationException, and so is a user
        // who never logged in with this folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => amb.EntrarAsync(pasta, senha: "errada", config: semServidor));
        await Assert.ThrowsAsync<InvalidOperationException>(() => amb.EntrarAsync(pasta, "porteiro", "porteiro123", semServidor));
    }

    [Fact]
    public async Task Alteracao_vai_de_uma_guarita_a_outra_e_a_mais_nova_vence()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var a = await amb.EntrarAsync();
        var b = await amb.EntrarAsync();
        var bloco = a.Cadastros.SalvarBloco(Guid.Empty, "Torre 1");
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
        var foto = a.Fotos.Salvar(jpeg);
        // A pushes first and B pulls afterwards, so B receives both the block and the photo file.
        await a.Sync.SincronizarAgoraAsync();
        await b.Sync.SincronizarAgoraAsync();
        Assert.Equal("Torre 1", Assert.Single(b.Cadastros.Blocos()).Nome);
        Assert.Equal(jpeg, File.ReadAllBytes((await b.Fotos.ObterAsync(foto))!));

        a.Cadastros.SalvarBloco(bloco.Id, "Torre velha");   // fica na fila de A
        await Task.Delay(2100);                              // mais que o erro da data das respostas (segundos inteiros)
        b.Cadastros.SalvarBloco(bloco.Id, "Torre nova");
        await b.Sync.SincronizarAgoraAsync();
        await a.Sync.SincronizarAgoraAsync();                // a de A é mais antiga: o servidor ignora
        await b.Sync.SincronizarAgoraAsync();
        Assert.Equal("Torre nova", Assert.Single(a.Cadastros.Blocos()).Nome);
        Assert.Equal("Torre nova", Assert.Single(b.Cadastros.Blocos()).Nome);
        // A's older change was ignored by the server, yet A's queue still empties.
        Assert.Equal(0, a.Sync.Status.Pendentes);

        // Each round races two saves of the same id whose timestamps are one second apart, and the
        // later AtualizadoEm must remain whichever save finishes last. The 200 rounds give
        // different thread interleavings a chance to occur.
        for (var i = 0; i < 200; i++)                        // duas gravações ao mesmo tempo: a mais nova fica
        {
            var nova = new BlocoDto(Guid.NewGuid(), "nova", a.Sync.Agora.AddSeconds(1));
            Parallel.Invoke(() => a.Banco.Salvar(nova), () => a.Banco.Salvar(nova with { Nome = "velha", AtualizadoEm = a.Sync.Agora }));
            Assert.Equal("nova", a.Banco.Obter<BlocoDto>(nova.Id)!.Nome);
        }
    }

    [Fact]
    public async Task Falha_local_na_sincronizacao_vai_para_o_status_e_o_ciclo_segue()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var pasta = Ambiente.NovaPasta();
        var s = await amb.EntrarAsync(pasta);
        s.Iniciar();
        // Opens the session's SQLite file directly to plant a queue row with truncated JSON, so
        // the next sync cycle fails locally.
        using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(pasta, "guarita.db")}");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "INSERT INTO fila (tipo, id, json) VALUES ('BlocoDto', 'x', '{\"id\":')";
        cmd.ExecuteNonQuery();
        // The failure shows up as an offline status with the bad row still pending and a message
        // set.
        await Ambiente.EsperarAsync(() => s.Sync.Status is { Online: false, Pendentes: 1, Mensagem: not null }, "o erro no status");
        // Removing the row lets a later cycle succeed and go online again, showing that the loop
        // kept running after the failure.
        cmd.CommandText = "DELETE FROM fila";
        cmd.ExecuteNonQuery();
        await Ambiente.EsperarAsync(() => s.Sync.Status.Online, "o ciclo seguinte");
    }

    [Fact]
    public async Task Controladora_reconecta_sozinha_quando_volta()
    {
        await using var amb = await Ambiente.IniciarAsync();
        // The simulator is not under await using because it is disposed partway through to
        // simulate a drop.
        var sim = new SimuladorMG3000();
        var porta = sim.Porta;
        var s = await amb.EntrarAsync(config: amb.Config(porta));
        s.Iniciar();
        await Ambiente.EsperarAsync(() => s.Controladora.Conectada, "conexão");
        await sim.DisposeAsync();
        await Ambiente.EsperarAsync(() => !s.Controladora.Conectada, "queda");
        // A new simulator on the same port lets the session's own retry find it without any change
        // to the configuration.
        await using var deNovo = new SimuladorMG3000(porta);
        await Ambiente.EsperarAsync(() => s.Controladora.Conectada, "reconexão");
    }

    [Fact]
    public async Task Entrada_e_saida_de_visitante_com_as_recusas()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var s = await amb.EntrarAsync();
        var unidade = Ambiente.CriarUnidade(s);
        var p = s.Portaria;
        var joao = new VisitanteDto(Guid.Empty, "João Lima", "Visitante", "123", null, null, null, null);

        // A blank name and an empty unit id are rejected with ArgumentException, and the single
        // presence below shows that neither attempt left a record.
        Assert.Throws<ArgumentException>(() => p.RegistrarEntrada(joao with { Nome = " " }, unidade.Id, null, null, null));
        Assert.Throws<ArgumentException>(() => p.RegistrarEntrada(joao, Guid.Empty, null, null, null));
        var acesso = p.RegistrarEntrada(joao, unidade.Id, "Ana", "ABC1D23", null);
        var presente = Assert.Single(p.VisitantesPresentes());
        // The unit is labelled "block - number", and the entry is attributed to the logged-in
        // user.
        Assert.Equal(("João Lima", "A - 101", s.Usuario!.Id), (presente.Visitante.Nome, presente.Unidade, presente.Acesso.UsuarioEntradaId));
        Assert.Equal(1, p.Contar().Visitantes);
        // Search matches part of the name regardless of case.
        Assert.Equal(acesso.VisitanteId, Assert.Single(p.BuscarVisitantes("lima", 10)).Id);

        p.RegistrarSaida(acesso.Id);
        Assert.Empty(p.VisitantesPresentes());
        // A second exit for the same access is refused.
        Assert.Throws<InvalidOperationException>(() => p.RegistrarSaida(acesso.Id));

        // The block flag is saved straight to the local database with the current timestamp.
        // Entering with that visitor id is then refused.
        s.Banco.Salvar(s.Banco.Obter<VisitanteDto>(acesso.VisitanteId)! with { Bloqueado = true, AtualizadoEm = s.Sync.Agora });
        Assert.Throws<InvalidOperationException>(() =>
            p.RegistrarEntrada(joao with { Id = acesso.VisitanteId }, unidade.Id, null, null, null));
    }

    [Fact]
    public async Task Correspondencia_recebida_e_entregue_com_as_recusas()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var s = await amb.EntrarAsync();
        var unidade = Ambiente.CriarUnidade(s);
        var p = s.Portaria;

        // An empty unit id is rejected.
        Assert.Throws<ArgumentException>(() => p.ReceberCorrespondencia(Guid.Empty, "Ana", "Carta", null));
        var carta = p.ReceberCorrespondencia(unidade.Id, "Ana", "Carta", "Banco");
        Assert.Equal(1, p.Contar().Correspondencias);
        // A blank recipient is rejected. After delivery the mail leaves the pending list, a second
        // delivery is refused, and the recipient's name is stored.
        Assert.Throws<ArgumentException>(() => p.EntregarCorrespondencia(carta.Id, " "));
        p.EntregarCorrespondencia(carta.Id, "Ana");
        Assert.Empty(p.CorrespondenciasPendentes());
        Assert.Throws<InvalidOperationException>(() => p.EntregarCorrespondencia(carta.Id, "Ana"));
        Assert.Equal("Ana", s.Banco.Obter<CorrespondenciaDto>(carta.Id)!.EntreguePara);
    }

    /// <summary>
    /// Builds a new remote-control device for a unit, with an empty id so that saving creates it.
    /// The other fields are fixed test values.
    /// </summary>
    private static DispositivoAcessoDto Controle(Guid unidadeId, string serial) =>
        new(Guid.Empty, unidadeId, null, null, TipoDispositivoAcesso.ControleRemoto, serial, 0, "", 255, true, default);

    [Fact]
    public async Task Controladora_recebe_os_dispositivos_salvos_e_apagados_e_importa_os_dela()
    {
        await using var amb = await Ambiente.IniciarAsync();
        await using var sim = new SimuladorMG3000();
        var s = await amb.EntrarAsync(config: amb.Config(sim.Porta));
        s.Iniciar();
        await Ambiente.EsperarAsync(() => s.Controladora.Conectada, "conexão");
        var unidade = Ambiente.CriarUnidade(s);

        // The serial typed as "0x0abc123" reaches the controller as 0xABC123, carrying unit number
        // 101.
        var salvo = s.Cadastros.SalvarDispositivo(Controle(unidade.Id, "0x0abc123"));
        await Ambiente.EsperarAsync(() => sim.Dispositivos.ContainsKey((TipoDispositivo.ControleRemoto, 0xABC123)), "gravação");
        Assert.Equal(101, sim.Dispositivos[(TipoDispositivo.ControleRemoto, 0xABC123)].Unidade);
        s.Cadastros.ExcluirDispositivo(salvo.Id);
        // Deletion is local and immediate, while removal on the controller happens later, hence
        // the wait.
        Assert.Null(s.Banco.Obter<DispositivoAcessoDto>(salvo.Id));
        await Ambiente.EsperarAsync(() => sim.Dispositivos.Count == 0, "remoção");

        var daPlaca = new DispositivoMG3000
        {
            Tipo = TipoDispositivo.Cartao, Serial = 0x1A6841, Unidade = 202, Bloco = Protocolo.BlocoDeTexto("B"), Placa = "XYZ9A88"
        };
        // The device is placed only in the simulator's table, so only the import can bring it into
        // the system.
        sim.Dispositivos[(daPlaca.Tipo, daPlaca.Serial)] = daPlaca;
        var r = await s.Controladora.ImportarDispositivosAsync(criarUnidades: true);
        // With criarUnidades, one import creates block B, unit "B - 202", one vehicle and the
        // device, and the serial is stored as "1A6841".
        Assert.Equal((1, 1, 1, 1), (r.Novos, r.UnidadesCriadas, r.BlocosCriados, r.VeiculosCriados));
        var nova = Assert.Single(s.Cadastros.TodasUnidades(), u => u.Nome == "B - 202");
        Assert.Equal("1A6841", Assert.Single(s.Cadastros.DispositivosDaUnidade(nova.Unidade.Id)).Serial);
        // Nothing is left queued for the controller after the import.
        Assert.Equal(0, s.Integracao.Pendentes());
    }

    [Fact]
    public async Task Evento_da_controladora_chega_traduzido_e_a_repeticao_e_dispensada()
    {
        await using var amb = await Ambiente.IniciarAsync();
        await using var sim = new SimuladorMG3000();
        var s = await amb.EntrarAsync(config: amb.Config(sim.Porta));
        var eventos = new List<EventoPortaria>();
        // The handler may run off the test thread, so additions to the list are locked.
        s.Controladora.Evento += e => { lock (eventos) eventos.Add(e); };
        s.Iniciar();
        await Ambiente.EsperarAsync(() => s.Controladora.Conectada, "conexão");
        var unidade = Ambiente.CriarUnidade(s);
        s.Cadastros.SalvarMorador(new MoradorDto(Guid.Empty, unidade.Id, "Ana Souza", null, null, null, null, null, null, null, true, default));
        var morador = s.Cadastros.MoradoresDaUnidade(unidade.Id)[0];
        s.Cadastros.SalvarDispositivo(Controle(unidade.Id, "ABC123") with { MoradorId = morador.Id });

        var controle = new DispositivoMG3000 { Tipo = TipoDispositivo.ControleRemoto, Serial = 0xABC123, Unidade = 101 };
        await sim.SimularAcessoAsync(controle, receptor: 2);
        await Ambiente.EsperarAsync(() => eventos.Any(e => e.Titulo == "Acesso"), "acesso");
        var acesso = eventos.Single(e => e.Titulo == "Acesso");
        // The serial is resolved to the unit label and the linked resident.
        Assert.Contains("Unidade A - 101 • Ana Souza", acesso.Detalhe);
        Assert.False(acesso.Alerta);

        // The exact raw bytes of the translated access are emitted again, and the single "Acesso"
        // asserted below shows that the repeat was dropped.
        await sim.EmitirEventoAsync(acesso.Original!.Bruto);          // a mesma leitura de novo
        byte[] panico = [.. acesso.Original.Bruto];
        // Changing only the first byte makes it a different event, which is reported as "Pânico"
        // with Alerta set.
        panico[0] = 0x90;
        await sim.EmitirEventoAsync(panico);
        await Ambiente.EsperarAsync(() => eventos.Any(e => e.Alerta), "pânico");
        Assert.Equal("Pânico", eventos.Single(e => e.Alerta).Titulo);
        Assert.Single(eventos, e => e.Titulo == "Acesso");

        // An unknown serial still yields an "Acesso" event, whose detail says it is not in the
        // records.
        await sim.SimularAcessoAsync(controle with { Serial = 0xDEF456 });
        await Ambiente.EsperarAsync(() => eventos.Count(e => e.Titulo == "Acesso") == 2, "desconhecido");
        Assert.Contains("não está nos cadastros", eventos.Last().Detalhe);
    }
}
