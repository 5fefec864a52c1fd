/*
 * Runs the controller connection against a local simulator. The first test covers version, clock,
 * device register, write, read, list and delete, plus output triggering with its pushed event. A
 * second test checks that a client connecting after another one left still gets pushed events and
 * unregistered-read notices. The remaining tests are pure: the frame reader's buffering and
 * resync, and block-code and Wiegand conversions in both directions.
 */
using System.Net.NetworkInformation;
using ZenroTix.Nice;

namespace ZenroTix.Tests;

public class MG3000Testes
{
    [Fact]
    public async Task Conexao_conversa_com_o_simulador()
    {
        await using var sim = new SimuladorMG3000();
        await using var mg = new ConexaoMG3000("127.0.0.1", sim.Porta);
        await mg.ConectarAsync();

        Assert.Equal("G.003s", await mg.LerVersaoAsync());
        var quando = new DateTime(2026, 3, 4, 5, 6, 7);
        await mg.AjustarRelogioAsync(quando);
        Assert.Equal(quando, await mg.LerRelogioAsync());

        var controle = new DispositivoMG3000
        {
            Tipo = TipoDispositivo.ControleRemoto, Serial = 0x20FE2E7, Contador = 0x1234, Unidade = 1203,
            Bloco = Protocolo.BlocoDeTexto("B"), Rotulo = "João", Placa = "ABC1D23", Marca = MarcaVeiculo.Fiat
        };
        Assert.Equal(RespostaDispositivo.Ok, await mg.CadastrarAsync(controle));
        Assert.Equal(RespostaDispositivo.JaCadastrado, await mg.CadastrarAsync(controle));
        // After CadastrarAsync has refused the same serial as JaCadastrado, GravarAsync still
        // returns Ok on it, and the read below confirms the new unit.
        Assert.Equal(RespostaDispositivo.Ok, await mg.GravarAsync(controle with { Unidade = 1204 }));
        var lido = await mg.LerDispositivoAsync(TipoDispositivo.ControleRemoto, 0x20FE2E7);
        // The label written with an accented letter reads back without the accent, so text going
        // through the controller loses diacritics.
        Assert.Equal((0x20FE2E7u, 1204, "Joao", "ABC1D23", MarcaVeiculo.Fiat),
            (lido!.Serial, lido.Unidade, lido.Rotulo, lido.Placa, lido.Marca));

        await mg.CadastrarAsync(new DispositivoMG3000 { Tipo = TipoDispositivo.Cartao, Serial = 0x1A6841 });
        var todos = await mg.LerTodosDispositivosAsync();
        // Order() makes the check independent of the order in which the controller lists devices.
        Assert.Equal([0x1A6841u, 0x20FE2E7u], todos.Select(d => d.Serial).Order());

        Assert.Equal(RespostaDispositivo.Ok, await mg.ApagarAsync(controle));
        // Once the device is deleted, editing it reports NaoEncontrado.
        Assert.Equal(RespostaDispositivo.NaoEncontrado, await mg.EditarAsync(controle));
        Assert.Null(await mg.LerDispositivoAsync(TipoDispositivo.ControleRemoto, 0x20FE2E7));

        var evento = new TaskCompletionSource<EventoMG3000>();
        // TrySetResult lets later events arrive without throwing after the first one has completed
        // the task.
        mg.EventoRecebido += e => evento.TrySetResult(e);
        await mg.AcionarSaidaAsync(TipoDispositivo.ControleRemoto, 2, 3);
        var e = await evento.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((TipoEvento.AcionamentoPeloPc, TipoDispositivo.ControleRemoto, 2), (e.Tipo, e.TipoDispositivo, e.Receptor));
        Assert.Contains((TipoDispositivo.ControleRemoto, 2, 3), sim.Acionamentos);
    }

    [Fact]
    public async Task Depois_que_outra_guarita_sai_eventos_e_leituras_chegam_a_que_ficou()
    {
        await using var sim = new SimuladorMG3000();
        await using (var saiu = new ConexaoMG3000("127.0.0.1", sim.Porta))
        {
            await saiu.ConectarAsync();
            await saiu.LerVersaoAsync();
        }
        // Waits until no local socket on the simulator port is in CLOSE_WAIT, meaning the
        // simulator has closed its side of the first client, before the second client connects.
        await Ambiente.EsperarAsync(() => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()   // sem CLOSE_WAIT
            .Any(c => c.LocalEndPoint.Port == sim.Porta && c.State == TcpState.CloseWait), "o simulador fechar a conexão que saiu", 2);
        await using var mg = new ConexaoMG3000("127.0.0.1", sim.Porta);
        await mg.ConectarAsync();
        await mg.LerVersaoAsync();
        var evento = new TaskCompletionSource<EventoMG3000>();
        mg.EventoRecebido += e => evento.TrySetResult(e);
        var lido = new TaskCompletionSource<DispositivoNaoCadastrado>();
        mg.DispositivoNaoCadastradoLido += d => lido.TrySetResult(d);

        await sim.SimularAcessoAsync(new DispositivoMG3000 { Tipo = TipoDispositivo.Cartao, Serial = 0x1A6841 });
        Assert.Equal(0x1A6841u, (await evento.Task.WaitAsync(TimeSpan.FromSeconds(5))).Serial);
        await sim.SimularNaoCadastradoAsync(TipoDispositivo.ControleRemoto, 0x20FE2E7, 0x1A2B, bateriaFraca: true);
        Assert.Equal(new DispositivoNaoCadastrado(TipoDispositivo.ControleRemoto, 0x20FE2E7, 0x1A2B, true),
            await lido.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void LeitorFrames_junta_partes_separa_quadros_e_descarta_lixo()
    {
        var leitor = new LeitorFrames();
        var versao = Protocolo.Montar([0x00, 0x26, (byte)'G', (byte)'0', (byte)'0', (byte)'3', (byte)'s']);
        var quantidade = Protocolo.Montar([0x00, 0x07, 0x00, 0x02]);

        // Three bytes are not yet a whole frame, so nothing comes out until the rest arrives.
        Assert.Empty(leitor.Adicionar(versao.AsSpan(0, 3)));
        Assert.Equal(versao, Assert.Single(leitor.Adicionar(versao.AsSpan(3))));
        // Two frames in one chunk come back as two separate frames, in order.
        Assert.Equal([versao, quantidade], leitor.Adicionar([.. versao, .. quantidade]));
        // A stray leading byte is skipped and the valid frame after it is still found.
        Assert.Equal(quantidade, Assert.Single(leitor.Adicionar([0xFF, .. quantidade])));

        var checksumErrado = (byte[])quantidade.Clone();
        // Changing the last byte makes that frame invalid, so it is dropped and the frame that
        // follows still comes out whole.
        checksumErrado[^1]++;
        Assert.Equal(versao, Assert.Single(leitor.Adicionar([.. checksumErrado, .. versao])));
    }

    [Fact]
    public void Codigos_de_bloco_e_wiegand_nos_dois_sentidos()
    {
        // Letters map to 0–25 regardless of case, and digit strings map from 26 upward, so "1" is
        // 26 and "230" is 255. "231" would not fit in a byte and is rejected.
        Assert.Equal([0, 25, 26, 255], new[] { "a", "Z", "1", "230" }.Select(Protocolo.BlocoDeTexto));
        Assert.Equal(["A", "Z", "1", "230"], new byte[] { 0, 25, 26, 255 }.Select(Protocolo.BlocoParaTexto));
        Assert.Throws<ArgumentException>(() => Protocolo.BlocoDeTexto("231"));

        // 0x1A6841 splits into 0x1A = 26 and 0x6841 = 26689, written as "026,26689". Both the
        // "W"-prefixed form and the comma form parse back, and a first part of 256 is rejected.
        Assert.Equal("026,26689", Protocolo.SerialParaWiegand(0x1A6841));
        Assert.Equal(0x1A6841u, Protocolo.WiegandParaSerial("W02626689"));
        Assert.Equal(0x1A6841u, Protocolo.WiegandParaSerial("026,26689"));
        Assert.Throws<ArgumentException>(() => Protocolo.WiegandParaSerial("256,00001"));
    }
}
