using System;

namespace ZenroTix.Guarita;

/// <summary>
/// Camera ao vivo do quiosque. Abstracao para nao prender o core ao OpenCV
/// nem a dispositivo: DirectShow no Windows, V4L2 no Linux. A Guarita abre,
/// captura um frame, envia na Chegada e libera.
/// </summary>
public interface ICamera : IDisposable
{
    /// <summary>
    /// True while the camera is open, between a successful Ligar and Desligar.
    /// </summary>
    bool Ligada { get; }

    /// <summary>Abre a camera. Faz 'warm-up' descartando os primeiros frames
    /// (auto-exposicao), entao a Ligar pode levar ~1s.</summary>
    bool Ligar(int indice = 0);

    /// <summary>
    /// Releases the device once the frame has been sent, per the open, capture, release flow.
    /// </summary>
    void Desligar();

    /// <summary>Captura um frame e devolve os bytes JPEG. O frame ao vivo nao
    /// toca o disco — so o que e enviado vai parar num arquivo/payload.</summary>
    byte[] CapturarJpeg(int qualidade = 85);
}
