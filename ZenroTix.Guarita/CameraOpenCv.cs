/*
 * Wraps an OpenCV capture device so callers can open a USB camera, grab single frames as JPEG
 * bytes and release it. Every method that touches `_cap` or `_quadro` takes the same lock, so
 * opening, capturing and closing never overlap.
 */
using System;
using OpenCvSharp;

namespace ZenroTix.Guarita;

/// <summary>
/// Câmera USB via OpenCV. Abre o índice informado (DirectShow, com recuo para
/// qualquer backend) em 640x480 e captura quadros em JPEG.
/// </summary>
public sealed class CameraOpenCv : ICamera, IDisposable
{
    private VideoCapture? _cap;
    /// <summary>
    /// One frame buffer is reused by every capture and freed only in Dispose.
    /// </summary>
    private readonly Mat _quadro = new();
    private readonly object _trava = new();

    public bool Ligada => _cap?.IsOpened() ?? false;

    public bool Ligar(int indice = 0)
    {
        lock (_trava)
        {
            // An already open camera is kept, so repeated calls create no second capture.
            if (Ligada) return true;
            try
            {
                _cap = new VideoCapture(indice, VideoCaptureAPIs.DSHOW);
                if (!_cap.IsOpened())
                {
                    _cap.Dispose();
                    _cap = new VideoCapture(indice, VideoCaptureAPIs.ANY);
                }
                _cap.Set(VideoCaptureProperties.FrameWidth, 640);
                _cap.Set(VideoCaptureProperties.FrameHeight, 480);
                if (_cap.IsOpened()) return true;
                // Neither backend opened, so Desligar clears `_cap` and Ligada reports false; the
                // lock is re-entrant.
                Desligar();
                return false;
            }
            catch (Exception)
            {
                _cap?.Dispose();
                _cap = null;
                return false;
            }
        }
    }

    public void Desligar()
    {
        lock (_trava)
        {
            _cap?.Release();
            _cap?.Dispose();
            _cap = null;
        }
    }

    public byte[]? CapturarJpeg(int qualidade = 85)
    {
        lock (_trava)
        {
            // Short-circuiting means Read runs only when `_cap` is open; a failed or empty read
            // yields null.
            if (!Ligada || !_cap!.Read(_quadro) || _quadro.Empty()) return null;
            Cv2.ImEncode(".jpg", _quadro, out byte[] bytes, new[]
            {
                new ImageEncodingParam(ImwriteFlags.JpegQuality, qualidade)
            });
            return bytes;
        }
    }

    public void Dispose()
    {
        // The device is released before the buffer it writes into.
        Desligar();
        _quadro.Dispose();
    }
}
