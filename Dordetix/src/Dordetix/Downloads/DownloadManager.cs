using System.Text.Json.Nodes;
using Dordetix.Api;
using LorvaZo;

namespace Dordetix.Downloads;

/// <summary>
/// Administrador de descargas estilo Steam. Soporta:
///  - cola mínima (un archivo a la vez para no saturar conexiones débiles),
///  - reanudación con Range sobre un archivo .part,
///  - pausa y retomar,
///  - instalación con el progreso real de cada archivo,
///  - verificación SHA-256 antes de instalar.
/// </summary>
public sealed class DownloadManager
{
    /// <summary>Un único HttpClient compartido por todas las descargas.</summary>
    private static System.Net.Http.HttpClient CreateClient()
    {
        // With redirects off, a 3xx reply fails the success check below instead of being followed.
        var handler = new System.Net.Http.HttpClientHandler {
            AllowAutoRedirect = false,   // No se siguen redirecciones.
            UseCookies = false
        };
        var client = new System.Net.Http.HttpClient(handler)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LorvaZo/" + HubClient.Version + " (Windows; nativo)");
        return client;
    }

    private static readonly System.Net.Http.HttpClient Http = CreateClient();

    private readonly GameLibrary _library;
    private readonly object _gate = new();
    private readonly List<DownloadItem> _items = new();
    private bool _pumping;

    public event Action? Changed;
    public event Action<DownloadItem>? Finished;

    /// <summary>Si el archivo es el actualizador, quien escucha decide qué hacer al terminar.</summary>
    public Func<DownloadItem, Task>? LauncherReady { get; set; }

    public DownloadManager(GameLibrary library)
    {
        _library = library;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the pump thread
    /// modifies the list.
    /// </summary>
    public List<DownloadItem> Items { get { lock (_gate) return _items.ToList(); } }

    public DownloadItem? For(string gameId)
        => Items.LastOrDefault(i => !i.IsLauncher && i.Game.Id == gameId && i.Status != DownloadStatus.Done);

    /// <summary>Hay algo ocupando el canal de red (el jugador no debería lanzar dos descargas).</summary>
    public bool Busy => Items.Any(i => i.Active);

    /// <summary>Solo se encolan artefactos verificables.</summary>
    public DownloadItem Enqueue(Game game, GameDownload artifact, bool launcher = false)
    {
        if (!artifact.Verifiable)
            throw new InvalidOperationException("Esta descarga no está verificada: no se puede instalar desde el launcher.");

        DownloadItem item;
        lock (_gate) {
            // Artifacts are matched by hash among unfinished items, so enqueuing the same file
            // twice returns the existing entry. A paused or failed entry is put back in the queue.
            if (_items.FirstOrDefault(i => i.Artifact.Sha256 == artifact.Sha256 && i.Status != DownloadStatus.Done) is { } existing) {
                if (existing.Status is DownloadStatus.Paused or DownloadStatus.Failed) {
                    existing.Status = DownloadStatus.Queued;
                    existing.Message = "En cola";
                    existing.PauseRequested = false;
                }
                item = existing;
            } else {
                item = new DownloadItem { Game = game, Artifact = artifact, IsLauncher = launcher };
                _items.Add(item);
            }
        }
        Changed?.Invoke();
        Pump();
        return item;
    }

    public void Pause(DownloadItem item)
    {
        // Installing and finished items cannot be paused.
        if (item.Status == DownloadStatus.Installing || item.Status == DownloadStatus.Done) return;
        item.PauseRequested = true;
        if (item.Status == DownloadStatus.Queued) {
            item.Status = DownloadStatus.Paused;
            item.Message = "En pausa";
        }
        // Cancelling makes the running download throw OperationCanceledException, which ends the
        // item as Paused. Errors from the token source are ignored.
        try { item.Cancel?.Cancel(); } catch { }
        Changed?.Invoke();
    }

    public void Resume(DownloadItem item)
    {
        // Only paused or failed items can be resumed; any other state is left alone.
        if (item.Status != DownloadStatus.Paused && item.Status != DownloadStatus.Failed) return;
        item.PauseRequested = false;
        item.Status = DownloadStatus.Queued;
        item.Message = "En cola";
        Changed?.Invoke();
        Pump();
    }

    public void Remove(DownloadItem item)
    {
        // Durante la instalación no se quita: abortaría el trabajo y podría dejar el juego o el launcher a medias.
        if (item.Status == DownloadStatus.Installing) return;
        item.PauseRequested = true;
        try { item.Cancel?.Cancel(); } catch { }
        // The item leaves the list right away, so the pump can no longer pick it up even if it was
        // queued.
        lock (_gate) _items.Remove(item);
        // De fondo y con demora: tras Cancel() el archivo puede seguir abierto y un borrado inmediato fallaría.
        var target = Path.Combine(AppPaths.DownloadDir, item.Artifact.Filename);
        _ = Task.Run(async () => {
            await Task.Delay(800).ConfigureAwait(false);
            // Both the finished file and the partial one are removed, whichever exists.
            foreach (var p in new[] { target, target + ".part" }) {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        });
        Changed?.Invoke();
    }

    // ── Cola ──

    private void Pump()
    {
        lock (_gate) {
            // Only one pump loop runs at a time, which keeps downloads strictly one after another.
            if (_pumping) return;
            _pumping = true;
        }
        _ = Task.Run(async () => {
            try {
                while (true) {
                    DownloadItem? next;
                    lock (_gate) next = _items.FirstOrDefault(i => i.Status == DownloadStatus.Queued);
                    if (next is null) break;
                    await RunAsync(next).ConfigureAwait(false);
                }
            } finally {
                // The flag is cleared before the re-check below. An item queued after the loop's
                // last look but before this point would otherwise wait until the next Enqueue or
                // Resume.
                lock (_gate) _pumping = false;
            }
            // Por si entró un ítem mientras cerrábamos.
            bool more;
            lock (_gate) more = _items.Any(i => i.Status == DownloadStatus.Queued);
            if (more) Pump();
        });
    }

    private async Task RunAsync(DownloadItem item)
    {
        // A new token source per run, so a cancellation from an earlier pause does not carry over
        // into a resume.
        item.Cancel = new CancellationTokenSource();
        // A pause or removal that came after the pump picked this item, but before this source
        // existed, cancelled the old one; it still stops this run.
        if (item.PauseRequested) item.Cancel.Cancel();
        var ct = item.Cancel.Token;
        try {
            var file = await DownloadAsync(item, ct).ConfigureAwait(false);
            item.File = file;
            item.Status = DownloadStatus.Installing;
            item.InstallPercent = -1;
            item.Message = item.IsLauncher ? "Abriendo la actualización…" : "Instalando…";
            Changed?.Invoke();

            if (item.IsLauncher)
            {
                // El actualizador se delega a quien escucha LauncherReady.
                if (LauncherReady is not null) await LauncherReady(item).ConfigureAwait(false);
            }
            else
            {
                var last = 0L;
                await _library.InstallAsync(item.Game, item.Artifact, file, (percent, message) => {
                    item.InstallPercent = percent;
                    item.Message = message;
                    long now = Environment.TickCount64;
                    // Progress callbacks can arrive very often; listeners are notified at most
                    // about every 200 ms.
                    if (now - last > 200) { last = now; Changed?.Invoke(); }
                }, ct).ConfigureAwait(false);
                // Ya quedó instalado: se borra el paquete descargado.
                try { File.Delete(file); } catch { }
            }
            item.Status = DownloadStatus.Done;
            item.Message = item.IsLauncher ? "Actualización lista" : "Instalado";
        }
        catch (OperationCanceledException)
        {
            item.Status = DownloadStatus.Paused;
            item.Message = "En pausa";
        }
        catch (Exception ex)
        {
            item.Status = DownloadStatus.Failed;
            // Only these exception types carry messages written for the player; anything else gets
            // a generic retry text, and the details go to the log.
            item.Message = ex is InvalidOperationException or System.IO.IOException
                ? ex.Message
                : "No pudimos completar la descarga. Reintentá.";
            Log.Warn("Descarga de " + item.Title + ": " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Speed is reset whatever the outcome, so a stopped item never shows a stale rate.
            item.Speed = 0;
            Changed?.Invoke();
            // Listener exceptions are swallowed so they cannot break the pump loop that awaits
            // this run.
            try { Finished?.Invoke(item); } catch { }
        }
    }

    // ── Descarga reanudable ──

    private async Task<string> DownloadAsync(DownloadItem item, CancellationToken ct)
    {
        var artifact = item.Artifact;
        // Checked again here, since an item's Artifact can be set after Enqueue.
        if (!artifact.Verifiable) throw new InvalidOperationException("Descarga no autorizada.");
        var dir = AppPaths.DownloadDir;
        var target = Path.Combine(dir, artifact.Filename);
        var part = target + ".part";

        // Si ya está completo y bueno, no se baja de nuevo.
        if (File.Exists(target) && new FileInfo(target).Length == artifact.Bytes)
        {
            item.Received = artifact.Bytes;
            if (await VerifyAsync(item, target, ct).ConfigureAwait(false)) return target;
            File.Delete(target); // corrupto: a reintentar desde cero
        }

        // Descomprimir un .zip ocupa espacio de más mientras el paquete todavía está en disco.
        try {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            var disk = new DriveInfo(root!);
            // Reserve the package size, plus twice that for a zip (or half for other files), plus
            // 200 MiB of headroom. A 1 GiB zip needs 3 GiB + 200 MiB; a 1 GiB non-zip needs 1.5
            // GiB + 200 MiB.
            var needed = artifact.Bytes + (artifact.IsZip ? artifact.Bytes * 2 : artifact.Bytes / 2) + 200L * 1024 * 1024;
            if (disk.AvailableFreeSpace < needed)
                throw new InvalidOperationException("No hay lugar en el disco " + disk.Name + ": hacen falta " + Dordetix.Text.Bytes(needed) + " libres.");
        } catch (ArgumentException) {
            // Una ruta UNC sin letra no se mide acá; el error real va a saltar al escribir.
        }

        // A leftover .part from an earlier attempt is the resume point.
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A .part longer than the artifact cannot be a prefix of it, so it is discarded and the
        // download starts over.
        if (existing > artifact.Bytes)
        {
            File.Delete(part);
            existing = 0;
        }
        item.Received = existing;
        item.Status = DownloadStatus.Downloading;
        item.Message = "Descargando…";
        Changed?.Invoke();

        // A complete .part skips the network and goes straight to size and hash checks.
        if (existing < artifact.Bytes)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, artifact.Url);
            if (existing > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);

            HttpResponseMessage response;
            try {
                response = await Http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            } catch (System.Net.Http.HttpRequestException) {
                throw new InvalidOperationException("No pudimos conectar para descargar. Revisá tu conexión y reintentá.");
            }
            using (response)
            {
                // A 200 reply to a Range request carries the whole file, so counting restarts at
                // zero and the .part is opened with Create, which truncates it.
                if (existing > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    existing = 0; // el servidor mandó todo de vuelta, reiniciamos
                }
                else if (existing > 0)
                {
                    // 206 Partial Content hace obligatorio Content-Range.  Verificarlo evita anexar
                    // accidentalmente un cuerpo truncado o una respuesta 200/206 fuera de lugar.
                    var range = response.Content.Headers.ContentRange;
                    // Appending is only allowed when the 206 range starts exactly at the bytes
                    // already on disk and reports the published total size.
                    var validPartial = response.StatusCode == System.Net.HttpStatusCode.PartialContent
                        && range?.From == existing
                        && response.Content.Headers.ContentRange?.Length == artifact.Bytes;
                    if (!validPartial)
                        throw new InvalidOperationException("El servidor no confirmó la descarga parcial. Reintentá.");
                }
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("El servidor no tiene disponible esta descarga (" + (int)response.StatusCode + ").");
                // The body must hold exactly the missing bytes. With 300 of 1000 already on disk,
                // the server has to send 700.
                if (response.Content.Headers.ContentLength is { } len && len != artifact.Bytes - existing)
                    throw new InvalidOperationException("El tamaño de la descarga no coincide con la versión publicada.");
                item.Received = existing;

                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using (var file = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create,
                                                 FileAccess.Write, FileShare.Read, 128 * 1024))
                {
                    var buffer = new byte[128 * 1024];
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    var sample0 = existing;
                    var sample0Ms = 0L;
                    // Sin recibir nada durante este tiempo la conexión se da por rota: con `Timeout` infinito,
                    // un servidor que manda los encabezados y nunca el cuerpo colgaría la descarga para siempre.
                    while (true)
                    {
                        int read;
                        try {
                            // Each read gets its own 45-second limit, linked to the item's token,
                            // so a pause still cancels it immediately.
                            using var readCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            readCancel.CancelAfter(TimeSpan.FromSeconds(45));
                            read = await source.ReadAsync(buffer, 0, buffer.Length, readCancel.Token).ConfigureAwait(false);
                        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                            throw new InvalidOperationException("La descarga se quedó sin respuesta. Podés retomarla.");
                        } catch (System.IO.IOException) when (!ct.IsCancellationRequested) {
                            throw new InvalidOperationException("Se cortó la conexión. Podés retomar la descarga.");
                        }
                        if (read <= 0) break;
                        // Extra bytes are rejected before they are written, so the .part never
                        // grows past the published size.
                        if (item.Received + read > artifact.Bytes)
                            throw new InvalidOperationException("La descarga superó el tamaño esperado.");
                        await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        item.Received += read;

                        var now = timer.ElapsedMilliseconds;
                        if (now - sample0Ms >= 250)
                        {
                            // Bytes since the last sample divided by elapsed time, with at least 1
                            // ms to avoid dividing by zero.
                            var instant = (item.Received - sample0) * 1000.0 / Math.Max(1, now - sample0Ms);
                            // Exponential smoothing. With a previous 1000 B/s and an instant 2000
                            // B/s the shown speed becomes 1300 B/s; the first sample is taken as
                            // is.
                            item.Speed = item.Speed <= 0 ? instant : item.Speed * 0.7 + instant * 0.3;
                            sample0 = item.Received;
                            sample0Ms = now;
                            Changed?.Invoke();
                        }
                    }
                }
            }
        }

        // Recién se confía en el archivo entero: el .part nunca se pasa como válido.
        var actual = new FileInfo(part).Length;
        if (actual != artifact.Bytes)
            throw new InvalidOperationException("La descarga quedó incompleta. Podés retomarla.");
        if (!await VerifyAsync(item, part, ct).ConfigureAwait(false))
        {
            try { File.Delete(part); } catch { }
            throw new InvalidOperationException("El archivo no pasó la verificación. Volvé a descargarlo.");
        }
        // File.Move throws when the destination exists, so any stale target is removed first.
        if (File.Exists(target)) File.Delete(target);
        File.Move(part, target);
        return target;
    }

    private async Task<bool> VerifyAsync(DownloadItem item, string file, CancellationToken ct)
    {
        item.Status = DownloadStatus.Verifying;
        item.Message = "Verificando la integridad…";
        item.Speed = 0;
        Changed?.Invoke();
        var actual = await GameLibrary.HashAsync(file, ct).ConfigureAwait(false);
        // Compared with ordinal string equality, so the hash text has to match the artifact's
        // Sha256 exactly, including letter case.
        return actual == item.Artifact.Sha256;
    }
}
