using System.Diagnostics;
using System.Text;
using LorvaZo;

namespace Dordetix.Api;

/// <summary>
/// La sesión con el Dordetix ID. Se entra en el navegador: la app pide un código al hub, abre la
/// página donde la persona lo confirma y pregunta hasta que el hub entrega la sesión.
/// </summary>
public sealed class Account
{
    readonly HubClient _hub;

    public Profile? User { get; private set; }
    public bool SignedIn => User != null && _hub.SignedIn;
    public event Action? Changed;

    public Account(HubClient hub)
    {
        _hub = hub;
        // When the hub reports an expired session, the token, the user and the saved file are all
        // dropped.
        hub.SessionExpired += Forget;
    }

    /// <summary>La sesión guardada, comprobada con el hub. Sin conexión queda la que estaba.</summary>
    public async Task RestoreAsync()
    {
        var file = AppPaths.SessionFile;
        // A missing or unparsable file gives null, and Json.Str on null gives null, so nothing is
        // restored.
        var saved = File.Exists(file) ? Json.Parse(File.ReadAllText(file, Encoding.UTF8)) : null;
        var token = Json.Str(saved, "token");
        if (token == null) return;
        _hub.Token = token;
        try
        {
            // A 401 is not caught here; only other hub errors fall back to the saved user.
            User = Profile.From(await _hub.GetAsync("me").ConfigureAwait(false));
        }
        catch (HubException e) when (e.Status != 401)
        {
            // Offline or server errors keep the user saved with the token, so the app starts
            // signed in.
            User = Profile.From(Json.Get(saved, "user"));
        }
        // A null profile, from the hub or from the file, clears the token and deletes the file.
        if (User == null) Forget();
        else Changed?.Invoke();
    }

    public async Task<Profile> LoginAsync(CancellationToken ct = default)
    {
        var start = await _hub.PostAsync("auth/start", null, auth: false, ct: ct).ConfigureAwait(false);
        var code = Json.Str(start, "code");
        var url = Json.Str(start, "url");
        // The url is checked before it goes to the shell, which opens whatever it is given.
        if (code == null || !Catalog.IsTrustedUrl(url))
            throw new HubException(0, "No pudimos empezar el ingreso. Probá de nuevo.");
        if (!OpenBrowser(url!))
            throw new InvalidOperationException("No pudimos abrir el navegador. Entrá a " + url + " para conectarte.");

        // The ten-minute deadline is checked only after a poll that is still pending.
        var until = DateTime.UtcNow.AddMinutes(10);
        while (true)
        {
            // Waits 1.5 s before every poll, the first included; ct cancels both the wait and the
            // request.
            await Task.Delay(1500, ct).ConfigureAwait(false);
            var poll = await _hub.PostAsync("auth/poll", new { code }, auth: false, ct: ct).ConfigureAwait(false);
            if (Json.Bool(poll, "pending"))
            {
                if (DateTime.UtcNow > until) throw new HubException(0, "Se venció el código. Probá de nuevo.");
                continue;
            }
            var token = Json.Str(poll, "token");
            var user = Profile.From(Json.Get(poll, "user"));
            if (token == null || user == null) throw new HubException(0, "El servidor no confirmó el ingreso. Probá de nuevo.");
            _hub.Token = token;
            User = user;
            Directory.CreateDirectory(AppPaths.ConfigDir);
            // Only the token, id and name are stored, as UTF-8 without a byte order mark.
            File.WriteAllText(AppPaths.SessionFile, Json.Write(new { token, user = new { id = user.Id, name = user.Name } }), new UTF8Encoding(false));
            Changed?.Invoke();
            return user;
        }
    }

    public async Task LogoutAsync()
    {
        // A failed logout on the hub is only logged; the local session is forgotten anyway.
        try { await _hub.PostAsync("auth/logout", null).ConfigureAwait(false); }
        catch (HubException e) { Log.Warn("Salir: " + e.Message); }
        Forget();
    }

    void Forget()
    {
        _hub.Token = null;
        User = null;
        try { File.Delete(AppPaths.SessionFile); } catch { /* Queda para la próxima. */ }
        Changed?.Invoke();
    }

    /// <summary>Abre una dirección en el navegador de la persona.</summary>
    public static bool OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute opens the url with the default handler; the process handle is
            // disposed at once.
            using var p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Navegador: " + e.Message);
            return false;
        }
    }
}
