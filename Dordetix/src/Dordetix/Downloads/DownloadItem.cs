using System;
using System.Net.Http;
using System.Threading;
using LorvaZo;

namespace Dordetix.Downloads;

/// <summary>Un archivo en la cola: qué es, cuánto pesa y cómo le va.</summary>
public sealed class DownloadItem
{
    /// <summary>Dordetix Games, para distinguirlo de un juego a la hora de tapar las descargas.</summary>
    public bool IsLauncher { get; set; }
    public Game Game { get; set; } = new();
    public GameDownload Artifact { get; set; } = new();
    public DownloadStatus Status { get; set; } = DownloadStatus.Queued;
    public long Received { get; set; }
    /// <summary>
    /// Total is the size declared by the catalogue, not measured from the download.
    /// </summary>
    public long Total => Artifact.Bytes;
    /// <summary>
    /// Clamped to 100 in case more bytes arrive than declared; 0 when the size is unknown.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : Math.Min(100, Received * 100.0 / Total);
    public double Speed { get; set; }
    public string Message { get; set; } = "En cola";
    /// <summary>-1 cuando la barra no se puede medir.</summary>
    public double InstallPercent { get; set; } = -1;
    public string? File { get; set; }

    /// <summary>
    /// Paused and finished states do not count as active.
    /// </summary>
    public bool Active => Status is DownloadStatus.Queued or DownloadStatus.Downloading
        or DownloadStatus.Verifying or DownloadStatus.Installing;

    public string Title => IsLauncher ? "Dordetix Games " + Artifact.Version : Game.Name;
    public string Detail => Status switch
    {
        DownloadStatus.Downloading =>
            Text.Bytes(Received) + " de " + Text.Bytes(Total) + ", a " + Text.Speed(Speed)
                + ". Falta " + Text.Eta(Speed > 0 ? (Total - Received) / Speed : double.NaN) + ".",
        DownloadStatus.Paused => "En pausa: " + Text.Bytes(Received) + " de " + Text.Bytes(Total) + " ya bajados.",
        _ => Message
    };

    internal CancellationTokenSource? Cancel;
    internal bool PauseRequested;
}
