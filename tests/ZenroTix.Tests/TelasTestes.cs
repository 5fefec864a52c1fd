/*
 * Drives the real view models and views on Avalonia's headless platform, over a live session and
 * server. PrincipalViewModel starts on the login screen, a successful login replaces it with the
 * shell, and pages are reached through the shell's IrCommand. Helpers fill the login form, log in
 * and require the shell, switch to a page, and create block "A" with unit "101" through the
 * records page. The tests cover login validation and offline entry, menus by role and the license
 * notice, the panel with gate and panic, visitors, mail, residents, records with capture,
 * controller send and import, users and posts, and settings.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZenroTix.Guarita;
using ZenroTix.Guarita.Core;
using ZenroTix.Guarita.ViewModels;
using ZenroTix.Guarita.Views;
using ZenroTix.Nice;
using ZenroTix.Servidor;
using ZenroTix.Shared;

[assembly: AvaloniaTestApplication(typeof(ZenroTix.Tests.TelasTestes))]

namespace ZenroTix.Tests;

/// <summary>As telas como o programa as junta: PrincipalViewModel, login, Shell e as páginas, sobre uma Sessao real.</summary>
public class TelasTestes
{
    /// <summary>
    /// Builds the app for the headless test attribute, using the real App class without a screen.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The controller is enabled only when a port is given. The port field is text, so a null port
    /// becomes an empty string.
    /// </summary>
    private static void Preencher(LoginViewModel l, string url, string login, string senha, int? portaControladora)
    {
        (l.ServidorUrl, l.CodigoCondominio, l.Login, l.Senha) = (url, "flores", login, senha);
        (l.UsarControladora, l.IpControladora, l.PortaControladora) = (portaControladora is not null, "127.0.0.1", $"{portaControladora}");
    }

    private static async Task<(PrincipalViewModel, ShellViewModel)> EntrarAsync(Ambiente amb, string login = "sindico",
        string senha = "sindico123", int? portaControladora = null, string? pasta = null, string? url = null)
    {
        var principal = new PrincipalViewModel(pasta ?? Ambiente.NovaPasta(), new CameraOpenCv());
        // EncerrarAsync is registered so the environment closes this principal before stopping the
        // server.
        amb.AoFechar(principal.EncerrarAsync);
        var l = (LoginViewModel)principal.Tela;
        Preencher(l, url ?? amb.Url, login, senha, portaControladora);
        await l.EntrarCommand.ExecuteAsync(null);
        // The login error text is the assertion message, so a failed login shows why.
        Assert.True(l.Erro is null, l.Erro);
        return (principal, Assert.IsType<ShellViewModel>(principal.Tela));
    }

    private static T Pagina<T>(ShellViewModel shell) where T : PaginaViewModel
    {
        var pagina = shell.Paginas.OfType<T>().Single();
        // Single throws if the current role's menu does not list exactly one page of that type.
        shell.IrCommand.Execute(pagina);
        return pagina;
    }

    private static CadastrosViewModel CriarUnidade(ShellViewModel shell)
    {
        // Block name and code are both "A", so the unit is labelled "A - 101" in later assertions.
        var c = Pagina<CadastrosViewModel>(shell);
        (c.NovoBloco, c.NovoCodigo) = ("A", "A");
        c.AdicionarBlocoCommand.Execute(null);
        c.NovaUnidadeCommand.Execute(null);
        c.UNumero = "101";
        c.SalvarUnidadeCommand.Execute(null);
        // If the unit was not saved, the page's message becomes the failure text.
        Assert.True(c.UnidadeSalva, c.Mensagem);
        return c;
    }

    [AvaloniaFact]
    public void Janela_abre_na_tela_de_login()
    {
        var janela = new JanelaPrincipal { DataContext = new PrincipalViewModel(Ambiente.NovaPasta(), new CameraOpenCv()) };
        janela.Show();
        // A new principal shows exactly one LoginView.
        Assert.Single(janela.GetVisualDescendants().OfType<LoginView>());
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Login_recusa_campos_vazios_e_senha_errada_grava_a_configuracao_e_abre_o_shell()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var pasta = Ambiente.NovaPasta();
        var principal = new PrincipalViewModel(pasta, new CameraOpenCv());
        amb.AoFechar(principal.EncerrarAsync);
        var l = (LoginViewModel)principal.Tela;

        // With an empty form, the server address and condo code are checked first.
        await l.EntrarCommand.ExecuteAsync(null);
        Assert.Equal("Preencha o endereço do servidor e o código do condomínio.", l.Erro);
        var porta = Ambiente.PortaLivre();
        // The controller port comes from PortaLivre, so nothing listens there, yet the login
        // further down still reaches the shell.
        Preencher(l, amb.Url, "sindico", "", porta);
        await l.EntrarCommand.ExecuteAsync(null);
        Assert.Equal("Digite seu usuário e senha.", l.Erro);
        l.Senha = "errada";
        await l.EntrarCommand.ExecuteAsync(null);
        // A wrong password leaves the same login screen in place.
        Assert.Equal("Usuário ou senha inválidos.", l.Erro);
        Assert.Same(l, principal.Tela);

        l.Senha = "sindico123";
        await l.EntrarCommand.ExecuteAsync(null);
        Assert.IsType<ShellViewModel>(principal.Tela);
        // After success, the configuration saved in the folder holds the server, condo and
        // controller settings typed on the form.
        var cfg = Configuracao.Carregar(pasta);
        Assert.Equal((amb.Url, "flores", true, "127.0.0.1", porta),
            (cfg.ServidorUrl, cfg.CodigoCondominio, cfg.UsarControladora, cfg.IpControladora, cfg.PortaControladora));
    }

    [AvaloniaFact]
    public async Task Sem_servidor_entra_quem_ja_entrou_neste_computador()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var pasta = Ambiente.NovaPasta();
        // The first login is online and stores this user in the folder. The second points at a
        // free port, so it enters offline and the status reads "Sem internet".
        await EntrarAsync(amb, "porteiro", "porteiro123", pasta: pasta);
        var (_, shell) = await EntrarAsync(amb, "porteiro", "porteiro123", pasta: pasta,
            url: $"http://127.0.0.1:{Ambiente.PortaLivre()}");
        Assert.Equal(("Sem internet", "Paulo Pereira (Porteiro)"), (shell.StatusTexto, shell.Usuario));
    }

    [AvaloniaFact]
    public async Task Menu_segue_o_perfil_com_aviso_de_licenca_e_cada_pagina_abre_na_janela()
    {
        // Loads the seed data placed next to the test binaries and marks the license as trial
        // before starting the server.
        var dados = JsonSerializer.Deserialize<DadosIniciais>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")), ServidorCentral.Json)!;
        await using var amb = await Ambiente.IniciarAsync(dados with
        {
            Condominio = dados.Condominio with { StatusLicenca = StatusLicenca.Teste }
        });
        await using var sim = new SimuladorMG3000();
        var (_, porteiro) = await EntrarAsync(amb, "porteiro", "porteiro123", sim.Porta);
        // The porter's menu has five pages, and the manager's adds the records, controller and
        // users pages.
        Assert.Equal(["Painel", "Visitantes", "Correspondências", "Moradores", "Ajustes"], porteiro.Paginas.Select(p => p.Titulo));

        var (principal, shell) = await EntrarAsync(amb, portaControladora: sim.Porta);
        Assert.Equal(["Painel", "Visitantes", "Correspondências", "Moradores", "Cadastros", "Controladora", "Usuários e guaritas", "Ajustes"],
            shell.Paginas.Select(p => p.Titulo));
        Assert.Equal(("Residencial das Flores", "Sílvia Souza (Síndico)"), (shell.Condominio, shell.Usuario));
        Assert.StartsWith("Licença de teste", shell.AvisoLicenca);
        var ajustes = Pagina<AjustesViewModel>(shell);
        // RunJobs applies the status updates queued on the UI thread before they are checked.
        await ajustes.SincronizarCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Sincronizado.", "Online", "Licença de teste, válida até 31/12/2030."),
            (ajustes.Mensagem, shell.StatusTexto, shell.AvisoLicenca));
        // The clock text is hours, minutes and seconds, two digits each.
        Assert.Matches(@"^\d\d:\d\d:\d\d$", shell.Hora);
        await Ambiente.EsperarAsync(() => shell.ControladoraTexto == "Controladora conectada", "controladora");

        var janela = new JanelaPrincipal { DataContext = principal };
        janela.Show();
        // Each selected page must produce a visual whose type name is the view model name with
        // "ViewModel" replaced by "View".
        foreach (var pagina in shell.Paginas)
        {
            shell.IrCommand.Execute(pagina);
            Dispatcher.UIThread.RunJobs();
            janela.UpdateLayout();
            var view = pagina.GetType().Name.Replace("ViewModel", "View");
            Assert.Contains(janela.GetVisualDescendants(), v => v.GetType().Name == view);
        }
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Painel_conta_mostra_os_eventos_abre_o_portao_e_alerta_o_panico()
    {
        await using var amb = await Ambiente.IniciarAsync();
        await using var sim = new SimuladorMG3000();
        var (_, shell) = await EntrarAsync(amb, portaControladora: sim.Porta);
        var painel = shell.Painel;
        await Ambiente.EsperarAsync(() => painel.Eventos.Any(e => e.Titulo == "Controladora conectada"), "conexão");
        CriarUnidade(shell);
        var correspondencias = Pagina<CorrespondenciasViewModel>(shell);
        // One mail item for the first unit makes the panel's mail count 1.
        correspondencias.Unidade = correspondencias.Unidades[0];
        correspondencias.ReceberCommand.Execute(null);
        shell.IrCommand.Execute(painel);
        Assert.Equal((0, 0, 1), (painel.Visitantes, painel.Domesticos, painel.Correspondencias));

        // The second button triggers remote-control receptor 1, output 2, on the simulator, and
        // the panel then logs the computer-triggered opening.
        await painel.Botoes[1].AbrirCommand.ExecuteAsync(null);
        Assert.Contains((TipoDispositivo.ControleRemoto, 1, 2), sim.Acionamentos);
        await Ambiente.EsperarAsync(() => painel.Eventos.Any(e => e.Titulo == "Portão acionado pelo computador"), "acionamento");

        // The panel must turn this raw event into its latest alert, and closing the alert clears
        // it.
        await sim.EmitirEventoAsync([0x90, 0, 0, 0, 0x12, 0x30, 0x00, 0x10, 0x12, 0x26, 0x10, 0, 0, 0, 0, 0]);
        await Ambiente.EsperarAsync(() => painel.UltimoAlerta is not null, "alerta");
        Assert.Equal("Pânico", painel.UltimoAlerta!.Titulo);
        painel.FecharAlertaCommand.Execute(null);
        Assert.Null(painel.UltimoAlerta);
    }

    [AvaloniaFact]
    public async Task Visitante_entra_numa_unidade_aparece_entre_os_presentes_e_sai()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var (_, shell) = await EntrarAsync(amb);
        CriarUnidade(shell);
        var v = Pagina<VisitantesViewModel>(shell);

        // The headless run has no camera, so turning one on reports that none was found.
        v.LigarCameraCommand.Execute(null);
        Assert.StartsWith("Nenhuma câmera encontrada", v.Mensagem);
        (v.Nome, v.Documento, v.AutorizadoPor) = ("Carlos Mendes", "123", "Ana");
        // An entry without a unit is refused with a message.
        v.RegistrarEntradaCommand.Execute(null);
        Assert.Equal("Escolha a unidade de destino.", v.Mensagem);
        v.Unidade = v.Unidades[0];
        v.RegistrarEntradaCommand.Execute(null);
        Assert.Equal("Entrada de Carlos Mendes registrada para a unidade A - 101.", v.Mensagem);
        // Filtering by an unrelated name hides the visitor, while the unit number finds it, and
        // its exit command removes it from the list.
        v.FiltroPresentes = "Zé";
        Assert.Empty(v.Presentes);
        v.FiltroPresentes = "101";
        Assert.Single(v.Presentes).SaidaCommand.Execute(null);
        Assert.Empty(v.Presentes);

        v.Busca = "carl";
        var cadastro = Assert.Single(v.Sugestoes);
        // Choosing a record flagged as blocked puts "BLOQUEADO" in the message, while the
        // unblocked record fills name and document.
        v.UsarCadastroCommand.Execute(cadastro with { Bloqueado = true });
        Assert.Contains("BLOQUEADO", v.Mensagem);
        v.UsarCadastroCommand.Execute(cadastro);
        Assert.Equal(("Carlos Mendes", "123"), (v.Nome, v.Documento));
    }

    [AvaloniaFact]
    public async Task Correspondencia_recebida_aparece_pendente_e_e_entregue()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var (_, shell) = await EntrarAsync(amb);
        CriarUnidade(shell);
        var c = Pagina<CorrespondenciasViewModel>(shell);

        // Mail without a unit is refused.
        c.ReceberCommand.Execute(null);
        Assert.Equal("Escolha a unidade.", c.Mensagem);
        (c.Unidade, c.Destinatario, c.Tipo) = (c.Unidades[0], "Ana Souza", "Sedex");
        c.ReceberCommand.Execute(null);
        c.Filtro = "Zé";
        Assert.Empty(c.Pendentes);
        c.Filtro = "ana";
        var item = Assert.Single(c.Pendentes);
        // A blank taker is refused with a message, and a real name delivers the item and removes
        // it from the pending list.
        item.RetiradoPor = " ";
        item.EntregarCommand.Execute(null);
        Assert.Equal("Preencha quem retirou.", c.Mensagem);
        item.RetiradoPor = "Pedro";
        item.EntregarCommand.Execute(null);
        Assert.Empty(c.Pendentes);
    }

    [AvaloniaFact]
    public async Task Moradores_sao_achados_pelo_nome_ou_pela_unidade_com_os_veiculos()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var (_, shell) = await EntrarAsync(amb);
        var c = CriarUnidade(shell);
        c.NovoMoradorCommand.Execute(null);
        c.MNome = "Ana Souza";
        c.SalvarMoradorCommand.Execute(null);
        c.NovoVeiculoCommand.Execute(null);
        (c.VPlaca, c.VModelo) = ("abc1d23", "Argo");
        // The lower-case plate is stored in upper case, as the resident search shows "ABC1D23".
        c.SalvarVeiculoCommand.Execute(null);

        var m = Pagina<MoradoresViewModel>(shell);
        m.Busca = "ana";
        var achado = Assert.Single(m.Resultados);
        // A result carries the unit label and the plate joined with the model.
        Assert.Equal(("A - 101", "ABC1D23 Argo"), (achado.Unidade, achado.Veiculos));
        m.Busca = "101";
        Assert.Single(m.Resultados);
        m.Busca = "Zé";
        // When nothing matches, the summary says so.
        Assert.Equal("Nenhum morador encontrado.", m.Resumo);
    }

    [AvaloniaFact]
    public async Task Cadastros_de_bloco_unidade_morador_veiculo_domestico_e_dispositivo_com_captura()
    {
        await using var amb = await Ambiente.IniciarAsync();
        await using var sim = new SimuladorMG3000();
        var (_, shell) = await EntrarAsync(amb, portaControladora: sim.Porta);
        var c = Pagina<CadastrosViewModel>(shell);
        (c.NovoBloco, c.NovoCodigo) = ("A", "231");
        // Code "231" is refused because block codes must fit in a byte, and "A" is then accepted.
        c.AdicionarBlocoCommand.Execute(null);
        Assert.True(c.MensagemErro);
        c.NovoCodigo = "A";
        c.AdicionarBlocoCommand.Execute(null);
        c.NovaUnidadeCommand.Execute(null);
        c.UNumero = "101";
        c.SalvarUnidadeCommand.Execute(null);

        c.NovoMoradorCommand.Execute(null);
        (c.MNome, c.MCpf) = ("Ana Souza", "123");
        // A CPF with too few digits is refused, and the punctuated eleven-digit form is accepted.
        c.SalvarMoradorCommand.Execute(null);
        Assert.Equal("CPF deve ter 11 dígitos.", c.Mensagem);
        c.MCpf = "123.456.789-01";
        c.SalvarMoradorCommand.Execute(null);
        c.NovoVeiculoCommand.Execute(null);
        // "abc-1d23" ends up as "ABC1D23".
        c.VPlaca = "abc-1d23";
        c.SalvarVeiculoCommand.Execute(null);
        c.NovoDomesticoCommand.Execute(null);
        c.DNome = "Maria Lima";
        // Clearing every day is refused, and the first checkbox maps to Segunda.
        foreach (var dia in c.DDias) dia.Marcado = false;
        c.SalvarDomesticoCommand.Execute(null);
        Assert.Equal("Marque pelo menos um dia permitido.", c.Mensagem);
        c.DDias[0].Marcado = true;
        c.SalvarDomesticoCommand.Execute(null);
        Assert.Equal((1, "ABC1D23", DiasSemana.Segunda), (c.Moradores.Count, c.Veiculos[0].Placa, c.Domesticos[0].DiasPermitidos));

        c.NovoDispositivoCommand.Execute(null);
        c.XTipo = OpcaoTipoDispositivo.Todos.Single(o => o.Tipo == TipoDispositivoAcesso.Cartao);
        Assert.False(c.EhControle);
        (c.XSerial, c.XMorador) = ("W02626689", c.OpcoesMorador[1]);
        // The Wiegand text is stored as hex "1A6841", and the card is then written to the
        // simulator.
        c.SalvarDispositivoCommand.Execute(null);
        Assert.Equal("1A6841", Assert.Single(c.Dispositivos).Dto.Serial);
        await Ambiente.EsperarAsync(() => sim.Dispositivos.ContainsKey((TipoDispositivo.Cartao, 0x1A6841)), "gravação");

        c.NovoDispositivoCommand.Execute(null);
        // Capture mode waits for an unregistered read. The simulated read fills type, serial and
        // counter in hex and ends the capture.
        c.CapturarCommand.Execute(null);
        Assert.True(c.Capturando);
        await sim.SimularNaoCadastradoAsync(TipoDispositivo.ControleRemoto, 0x20FE2E7, 0x1A2B);
        await Ambiente.EsperarAsync(() => !c.Capturando, "captura");
        Assert.Equal((TipoDispositivoAcesso.ControleRemoto, "20FE2E7", "1A2B"), (c.XTipo.Tipo, c.XSerial, c.XContador));

        // Deleting a unit that still has dependents is refused, with a message giving the counts.
        c.ExcluirUnidadeCommand.Execute(null);
        Assert.StartsWith("A unidade tem 1 morador(es)", c.Mensagem);
    }

    [AvaloniaFact]
    public async Task Domestico_editado_guarda_o_cpf_e_segura_a_exclusao_da_unidade()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var s = await amb.EntrarAsync();
        var unidade = Ambiente.CriarUnidade(s);
        // The worker is saved through the session itself, and the view model is built over the
        // same session and reloaded.
        s.Cadastros.SalvarDomestico(new DomesticoDto(Guid.Empty, unidade.Id, "Maria Lima", null, "12.345.678-9", "123.456.789-01",
            null, DiasSemana.Segunda, false, null, null, true, default));
        var c = new CadastrosViewModel(s);
        c.Recarregar();
        c.Selecionada = c.Unidades[0];
        // Editing and saving unchanged keeps the RG as typed and stores the CPF as digits only.
        c.EditarDomesticoCommand.Execute(c.Domesticos[0]);
        c.SalvarDomesticoCommand.Execute(null);
        Assert.Equal(("12.345.678-9", "12345678901"), (c.Domesticos[0].Rg, c.Domesticos[0].Cpf));

        // A unit whose only dependent is a domestic worker is still kept.
        c.ExcluirUnidadeCommand.Execute(null);
        Assert.StartsWith("A unidade tem 0 morador(es), 0 veículo(s), 1 doméstico(s)", c.Mensagem);
        Assert.NotNull(s.Banco.Obter<UnidadeDto>(unidade.Id));
    }

    [AvaloniaFact]
    public async Task Controladora_envia_e_importa_os_dispositivos_dela_criando_unidades()
    {
        await using var amb = await Ambiente.IniciarAsync();
        await using var sim = new SimuladorMG3000();
        // The tag exists only on the simulator before login.
        var tag = new DispositivoMG3000 { Tipo = TipoDispositivo.TagAtivo, Serial = 0xABC123, Unidade = 202, Bloco = Protocolo.BlocoDeTexto("B") };
        sim.Dispositivos[(tag.Tipo, tag.Serial)] = tag;
        var (_, shell) = await EntrarAsync(amb, portaControladora: sim.Porta);
        await Ambiente.EsperarAsync(() => shell.ControladoraTexto == "Controladora conectada", "conexão");
        var ctl = Pagina<ControladoraViewModel>(shell);
        Assert.StartsWith($"Conectada em 127.0.0.1:{sim.Porta}", ctl.Situacao);

        await ctl.EnviarCommand.ExecuteAsync(null);
        Assert.Equal("Cadastro conferido com a controladora.", ctl.Mensagem);
        await ctl.ImportarCommand.ExecuteAsync(null);
        // Without CriarUnidades the tag's unit does not exist, so the tag is counted as not
        // imported. With the option on, its block and unit are created.
        Assert.Contains("Não importados porque a unidade não existe no sistema (1)", ctl.ResultadoImportacao);
        ctl.CriarUnidades = true;
        await ctl.ImportarCommand.ExecuteAsync(null);
        Assert.StartsWith("Lidos: 1 • novos no sistema: 1 • já existiam: 0 • veículos criados: 0 • unidades criadas: 1 • blocos criados: 1",
            ctl.ResultadoImportacao);
        Assert.Equal(0, ctl.Pendentes);
    }

    [AvaloniaFact]
    public async Task Usuarios_e_guaritas_do_condominio()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var (_, shell) = await EntrarAsync(amb);
        var u = Pagina<UsuariosViewModel>(shell);
        // The seed has two users, and the list loads asynchronously, hence the wait.
        await Ambiente.EsperarAsync(() => u.Usuarios.Count == 2, "lista");

        u.NovoUsuarioCommand.Execute(null);
        (u.Nome, u.Login, u.Senha, u.Perfil) = ("Joana Dias", "Joana", "joana123", Perfil.Supervisor);
        // The login is stored in lower case, as the message "joana" shows.
        await u.SalvarUsuarioCommand.ExecuteAsync(null);
        Assert.Equal("Usuário joana criado.", u.Mensagem);
        u.EditarUsuarioCommand.Execute(u.Usuarios.Single(x => x.Dto.Login == "porteiro"));
        u.Ativo = false;
        await u.SalvarUsuarioCommand.ExecuteAsync(null);
        // A deactivated user shows "DESATIVADO" in its description.
        Assert.Equal(["Supervisor • ativo", "Porteiro • DESATIVADO", "Síndico • ativo"], u.Usuarios.Select(x => x.Descricao));

        u.NovaGuarita = "Portaria 1";
        await u.CriarGuaritaCommand.ExecuteAsync(null);
        // The generated key starts with "pt_". After revoking, the post stays listed but inactive.
        Assert.StartsWith("pt_", u.ChaveGerada);
        await u.RevogarGuaritaCommand.ExecuteAsync(Assert.Single(u.Guaritas));
        Assert.False(Assert.Single(u.Guaritas).Ativa);
    }

    [AvaloniaFact]
    public async Task Ajustes_salvam_os_botoes_sincronizam_e_saem()
    {
        await using var amb = await Ambiente.IniciarAsync();
        var pasta = Ambiente.NovaPasta();
        var (principal, shell) = await EntrarAsync(amb, pasta: pasta);
        var a = Pagina<AjustesViewModel>(shell);
        Assert.Equal(["Portão social", "Portão garagem"], a.BotoesEditaveis.Select(b => b.Nome));
        a.AdicionarBotaoCommand.Execute(null);
        // The added button defaults to "Portão 3", remote control, receptor 1. Setting output 3
        // and saving persists it in the folder's configuration.
        a.BotoesEditaveis[2].Saida = 3;
        a.SalvarBotoesCommand.Execute(null);
        Assert.Equal(new BotaoPortao("Portão 3", TipoDispositivo.ControleRemoto, 1, 3), Configuracao.Carregar(pasta).Botoes[2]);

        await a.SincronizarCommand.ExecuteAsync(null);
        Assert.Equal("Sincronizado.", a.Mensagem);
        a.SairCommand.Execute(null);
        // Leaving returns to the login screen asynchronously, hence the wait.
        await Ambiente.EsperarAsync(() => principal.Tela is LoginViewModel, "login");
    }
}
