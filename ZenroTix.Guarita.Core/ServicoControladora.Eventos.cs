/*
 * Turns a raw MG3000 event into one Portuguese panel line (EventoPortaria) made of a title chosen
 * by event type, a detail text and an alert flag. For access, passage, panic and cloning events it
 * asks _portaria to describe who owns the device. If the device is not found, the detail shows its
 * block, unit and receptor instead.
 */
using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

public sealed partial class ServicoControladora
{
    /// <summary>O evento cru da controladora em uma linha do painel, em português.</summary>
    private EventoPortaria Traduzir(EventoMG3000 e)
    {
        // Only panic and cloning attempts raise an alert. These two events also go through the
        // owner lookup below.
        var alerta = e.Tipo is TipoEvento.Panico or TipoEvento.TentativaClonagem;
        // The serial is printed in uppercase hex, so a remote control with serial 0x1A2B shows as
        // "Controle 1A2B".
        var dispositivo = $"{NomeTipo(e.TipoDispositivo)} {e.Serial:X}";
        string detalhe;
        if (alerta || e.Tipo is TipoEvento.DispositivoAcionado or TipoEvento.Passagem)
        {
            // The raw type is checked with Enum.IsDefined before it is cast. A code with no
            // TipoDispositivoAcesso member skips the lookup and falls to the "não está nos
            // cadastros" text. The serial goes as a hex string, which DescreverDispositivo
            // normalizes.
            var dono = Enum.IsDefined((TipoDispositivoAcesso)e.TipoDispositivo)
                ? _portaria.DescreverDispositivo(IntegracaoControladora.DaNice(e.TipoDispositivo), e.Serial.ToString("X"))
                : null;
            // In the unregistered case the block code is shown as text, so bloco 0 gives "A" and
            // bloco 27 gives "2".
            detalhe = dono is not null
                ? $"{dono} • {dispositivo}, receptor {e.Receptor}"
                : $"{dispositivo} não está nos cadastros (bloco {Protocolo.BlocoParaTexto(e.Bloco)}, unidade {e.Unidade}, receptor {e.Receptor}).";
        }
        else if (e.Tipo == TipoEvento.AcionamentoPeloPc)
            detalhe = $"Receptor {e.Receptor} ({NomeTipo(e.TipoDispositivo)})";
        else
            detalhe = $"Receptor {e.Receptor}";
        // The raw event is kept inside the panel line next to the translated texts.
        return new EventoPortaria(e.Hora, Titulo(e.Tipo), detalhe, alerta, e);
    }

    /// <summary>
    /// Types not listed here show their enum name.
    /// </summary>
    private static string NomeTipo(TipoDispositivo t) => t switch
    {
        TipoDispositivo.ControleRemoto => "Controle",
        TipoDispositivo.TagAtivo => "TAG ativo",
        TipoDispositivo.Cartao => "Cartão",
        TipoDispositivo.TagPassivo => "TAG passivo",
        _ => t.ToString()
    };

    /// <summary>
    /// Any event type not listed, including values outside the enum, gets the generic "Porteiro
    /// eletrônico" title.
    /// </summary>
    private static string Titulo(TipoEvento t) => t switch
    {
        TipoEvento.DispositivoAcionado => "Acesso",
        TipoEvento.Passagem => "Passagem",
        TipoEvento.EquipamentoLigado => "Controladora ligada",
        TipoEvento.DespertaPorteiro => "Desperta porteiro",
        TipoEvento.MudancaProgramacao => "Programação alterada",
        TipoEvento.AcionamentoBotoeiraGuarita => "Botoeira da guarita acionada",
        TipoEvento.AcionamentoPeloPc => "Portão acionado pelo computador",
        TipoEvento.ReceptoresNaoAtualizados => "Receptores não atualizados",
        TipoEvento.TentativaClonagem => "Tentativa de clonagem",
        TipoEvento.Panico => "Pânico",
        TipoEvento.SdCardRemovido => "Cartão SD removido",
        TipoEvento.RestoreEfetuado => "Restauração efetuada",
        TipoEvento.EventoReceptor => "Evento do receptor",
        TipoEvento.BackupAutomatico => "Backup automático",
        TipoEvento.BackupManual => "Backup manual",
        _ => "Porteiro eletrônico"
    };
}
