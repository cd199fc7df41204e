using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace LorvaZo;

/// <summary>Versión publicada del launcher y su descarga verificable, si la hay.</summary>
public sealed class LauncherRelease
{
	/// <summary>
	/// Null when the published launcher download isn't verifiable.
	/// </summary>
	public GameDownload? Download { get; set; }
	public string Version { get; set; } = "";
}

/// <summary>Los juegos publicados y el launcher vigente.</summary>
public sealed class Catalog
{
	public List<Game> Games { get; set; } = new();
	public LauncherRelease? Launcher { get; set; }
	public bool Offline { get; set; }

	/// <summary>
	/// Returns the first match; Parse already drops duplicate ids.
	/// </summary>
	public Game? Find(string? id) => id == null ? null : Games.FirstOrDefault(g => g.Id == id);

	/// Solo https en el dominio propio (o sus subdominios) sin credenciales; en el hub de pruebas,
	/// también http local sobre la misma autoridad que el hub.
	public static bool IsTrustedUrl(string? url)
	{
		if(url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
		// Ordinal EndsWith with the leading dot accepts subdomains but not hosts such as
		// "evillauncherhub.example"; URLs carrying user info are rejected.
		if(uri.Scheme == "https"
			&& (uri.Host == "launcherhub.example" || uri.Host.EndsWith(".launcherhub.example", StringComparison.Ordinal))
			&& uri.UserInfo.Length == 0)
			return true;
		// Loopback http is accepted only in test-hub mode, and only under the exact scheme, host
		// and port prefix of the hub.
		return AppPaths.IsTestHub && uri.Scheme == "http" && uri.IsLoopback
			&& url.StartsWith(new Uri(AppPaths.HubUrl).GetLeftPart(UriPartial.Authority), StringComparison.Ordinal);
	}

	public static Catalog Parse(JsonNode root)
	{
		var cat = new Catalog();
		foreach(var n in Json.Items(root, "games"))
		{
			var g = Game.From(n);
			// Invalid games are dropped, and with a repeated id the first occurrence wins.
			if(g != null && cat.Games.All(x => x.Id != g.Id)) cat.Games.Add(g);
		}
		var launcher = Json.Get(root, "launcher");
		// Accepts either a "launcher.windows" object or a flat "launcher" object.
		var node = Json.Get(launcher, "windows") ?? launcher;
		if(node != null)
		{
			var d = GameDownload.From(node);
			// Forced to Windows whatever the node says, since this is the Windows launcher.
			d.Platform = "windows";
			cat.Launcher = new LauncherRelease { Version = Json.Str(node, "version") ?? "", Download = d.Verifiable ? d : null };
		}
		return cat;
	}
}
