using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Dordetix.Api;

namespace LorvaZo;

/// <summary>
/// Carga el catálogo de la API y lo guarda en la caché local. Si la API falla o no trae juegos,
/// se usa la caché y el catálogo queda marcado como sin conexión. Cada juego con Windows se
/// completa con las descargas del manifiesto `downloads/manifest.json` hospedado en su origen.
/// </summary>
public sealed class CatalogService
{
	/// <summary>
	/// One shared client for every manifest fetch, with an 8-second timeout so a slow game origin
	/// can't stall the catalog load for long.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(8) };
	private readonly HubClient _hub;

	public CatalogService(HubClient hub) { _hub = hub; }

	public Catalog Current { get; private set; } = new() { Offline = true };
	public event Action? Changed;

	public async Task<Catalog> LoadAsync(CancellationToken ct = default)
	{
		Catalog? cat = null;
		try
		{
			var root = await _hub.GetAsync("catalog", false, ct).ConfigureAwait(false);
			cat = Catalog.Parse(root);
			if(cat.Games.Count > 0)
			{
				// The cache is written only when the API returned at least one game, so an empty
				// response never overwrites a good offline copy; a failed write is ignored.
				try { File.WriteAllText(AppPaths.CatalogCacheFile, root!.ToJsonString(), new System.Text.UTF8Encoding(false)); } catch {}
				// Manifests are fetched in parallel, and only for games that list "windows"; each
				// call swallows its own network errors, so one bad origin doesn't fail the load.
				await Task.WhenAll(cat.Games.Where(g => g.Platforms.Contains("windows")).Select(g => MergeManifestAsync(g, ct))).ConfigureAwait(false);
			}
		}
		catch(HubException ex) { Log.Warn("Catálogo: " + ex.Message); }
		// Covers a HubException, a response with no games, or a parse with zero valid ids; all of
		// them fall back to the cache and mark the catalog offline.
		if(cat == null || cat.Games.Count == 0)
		{
			cat = LoadCached() ?? new Catalog();
			cat.Offline = true;
		}
		Current = cat;
		// Subscribers are notified on every load, including the offline fallback.
		Changed?.Invoke();
		return cat;
	}

	static Catalog? LoadCached()
	{
		try
		{
			var f = AppPaths.CatalogCacheFile;
			// Caches over 8 MiB (8 << 20 = 8,388,608 bytes) are treated as absent, and so is any
			// read or parse error.
			if(!File.Exists(f) || new FileInfo(f).Length > 8 << 20) return null;
			var root = Json.Parse(File.ReadAllText(f, System.Text.Encoding.UTF8));
			return root == null ? null : Catalog.Parse(root);
		}
		catch { return null; }
	}

	/// Completa un juego con las descargas para Windows del manifiesto hospedado en su origen.
	static async Task MergeManifestAsync(Game game, CancellationToken ct)
	{
		// The trust check runs on the built manifest URL, so both the scheme and the host of
		// Origin have to pass.
		if(!Catalog.IsTrustedUrl(game.Origin + "/downloads/manifest.json")) return;
		try
		{
			var url = game.Origin.TrimEnd('/') + "/downloads/manifest.json";
			using var res = await Http.GetAsync(url, ct).ConfigureAwait(false);
			// ContentLength may be absent; in that case the size isn't checked here, and only a
			// declared length over 256 KiB (262,144 bytes) is rejected.
			if(!res.IsSuccessStatusCode || res.Content.Headers.ContentLength is > 256 << 10) return;
			var node = Json.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
			var version = Json.Str(node, "version") ?? "";
			foreach(var n in Json.Items(node, "downloads"))
			{
				var d = GameDownload.From(n);
				if(!d.IsWindows) continue;
				// A download without its own version takes the manifest's top-level version.
				if(d.Version.Length == 0) d.Version = version;
				// Only verifiable downloads hosted under the game's own origin are kept; the
				// trailing "/" stops a look-alike host such as "x.example.evil" from matching
				// "x.example". A download whose hash is already listed is skipped.
				if(d.Verifiable && d.Url.StartsWith(game.Origin.TrimEnd('/') + "/", System.StringComparison.Ordinal)
					&& game.Downloads.All(x => x.Sha256 != d.Sha256))
				{
					d.Label = "Windows · " + d.GameVersion.Display;
					game.Downloads.Add(d);
				}
			}
		}
		catch(System.Exception e) when(e is HttpRequestException or System.Threading.Tasks.TaskCanceledException or IOException) {}
	}
}
