using ZenroTix.Nice;

namespace ZenroTix.Guarita.Core;

/// <summary>Uma linha da Entrada/Saída da tela da guarita.</summary>
public record EventoPortaria(DateTime Hora, string Titulo, string Detalhe, bool Alerta,
                             EventoMG3000? Original = null);
