using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>Um botão do portão: liga um receptor/saída da controladora a um nome legível
/// e ao tipo de receptor que ele dispara.</summary>
public record BotaoPortao(string Nome, TipoDispositivo TipoReceptor = TipoDispositivo.ControleRemoto, int Receptor = 1, int Saida = 1);
