/*
 * Game.From turns one catalog JSON node into a Game. It returns null for a node without a valid
 * id, fills missing text fields with defaults and resets a malformed color to the default. Listed
 * downloads are kept as they come; WindowsDownload later picks only verifiable Windows ones.
 * HasWeb, HasWindows and Tags are derived on each read from Platforms, Downloads, NativeWindows
 * and Genre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorvaZo;

/// <summary>Un juego del catálogo.</summary>
public sealed class Game
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string? Badge { get; set; }
	public string Tagline { get; set; } = "";
	public string Genre { get; set; } = "";
	public string Description { get; set; } = "";
	public string Origin { get; set; } = "";
	public string? PlayUrl { get; set; }
	public string Image { get; set; } = "";
	public string Color { get; set; } = "#FFC533";
	public List<string> Platforms { get; set; } = new();
	public List<GameDownload> Downloads { get; set; } = new();
	public NativeRelease? NativeWindows { get; set; }
	public bool RequiresInstalled { get; set; }

	/// <summary>
	/// A game that requires an installed copy is never offered on the web, even if "web" is among
	/// its platforms.
	/// </summary>
	public bool HasWeb => Platforms.Contains("web") && !RequiresInstalled;
	public bool HasAndroid => Platforms.Contains("android");

	/// La descarga para Windows verificable de mayor versión; en empate, el instalador.
	public GameDownload? WindowsDownload => Downloads
		.Where(d => d.IsWindows && d.Verifiable)
		.OrderByDescending(d => d.GameVersion)
		.ThenByDescending(d => d.IsInstaller ? 1 : 0)
		.FirstOrDefault();

	/// <summary>
	/// Windows counts as available even when "windows" is missing from Platforms, as long as a
	/// verifiable Windows download or a native release exists.
	/// </summary>
	public bool HasWindows => Platforms.Contains("windows") || WindowsDownload != null || NativeWindows != null;

	/// <summary>
	/// Example: "Acción · BETA · Cooperativo" yields ["Acción", "Cooperativo"]; "BETA" is dropped
	/// in any case, and at most four tags are kept.
	/// </summary>
	public List<string> Tags => Genre.Split(new[] { '·' }, StringSplitOptions.RemoveEmptyEntries)
		.Select(t => t.Trim())
		.Where(t => t.Length > 0 && !string.Equals(t, "BETA", StringComparison.OrdinalIgnoreCase))
		.Take(4)
		.ToList();

	public static Game? From(JsonNode? n)
	{
		var id = Json.Str(n, "id");
		// The id must be 2 to 40 characters of lowercase letters, digits or hyphens; otherwise the
		// whole node is rejected with null, and Catalog.Parse skips it.
		if(id == null || !Regex.IsMatch(id, "^[a-z0-9-]{2,40}$")) return null;
		var game = new Game
		{
			Id = id,
			Name = Json.Str(n, "name") ?? id.ToUpperInvariant(),
			Badge = Json.Str(n, "badge"),
			Tagline = Json.Str(n, "tagline") ?? "",
			Genre = Json.Str(n, "genre") ?? "",
			Description = Json.Str(n, "description") ?? "",
			Origin = Json.Str(n, "origin") ?? "",
			PlayUrl = Json.Str(n, "playUrl"),
			Image = Json.Str(n, "image") ?? "",
			Color = Json.Str(n, "color") ?? "#FFC533",
			Platforms = Json.Strings(n, "platforms"),
			RequiresInstalled = Json.Bool(n, "requiresInstalled", false),
			NativeWindows = NativeRelease.From(Json.Get(Json.Get(n, "native"), "windows")),
		};
		// A short form such as "#abc" or a color name fails the six-hex-digit pattern and falls
		// back to the default color.
		if(!Regex.IsMatch(game.Color, "^#[0-9a-fA-F]{6}$")) game.Color = "#FFC533";
		// Downloads are added unfiltered here; verifiability and platform are only checked by
		// WindowsDownload.
		foreach(var d in Json.Items(n, "downloads"))
			game.Downloads.Add(GameDownload.From(d));
		return game;
	}
}
