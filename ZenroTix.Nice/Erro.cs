using System;

namespace ZenroTix.Nice;

/// <summary>
/// Problema de protocolo/conexão com a MG3000. Diferente do controle, o controlador
/// responde rápido — um timeout aqui não é "desistir", e sim uma falha que merece aviso.
/// </summary>
public class ErroMG3000 : Exception
{
    /// <summary>
    /// The message goes unchanged to Exception.Message; no inner exception is kept.
    /// </summary>
    public ErroMG3000(string mensagem) : base(mensagem) { }
}
