/*
 * Models for published game builds and desktop release details read from JSON nodes. GameVersion
 * turns a version string into number components plus an optional revision and orders versions by
 * those. GameDownload maps one download entry and offers checks on its hash, size, file name and
 * URL. NativeRelease reads a release together with its list of previous releases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dordetix.Api;

namespace LorvaZo
{
    /// <summary>
    /// Versión legible para humanos, aunque el resto del sistema calcule con los
    /// números. Así no se publica 1.6.0 y encima se le agrega a mano “N5”,
    /// “Relay 2” o “desktop v5” sin poder reproducir exactamente qué binario es.
    /// </summary>
    public sealed class GameVersion : IComparable<GameVersion>
    {
        public string Text { get; }
        public int[] Numbers { get; }
        public int? Revision { get; }

        public GameVersion(string text, int? revision = null)
        {
            // Null text becomes empty.
            Text = (text ?? "").Trim();
            // Text that does not parse leaves Numbers empty, which makes Known false.
            Numbers = Dordetix.Text.ParseVersion(Text) ?? new int[0];
            // An explicit revision wins over one parsed from the text.
            Revision = revision ?? ParseRevision(Text);
        }

        private static int? ParseRevision(string text)
        {
            // Needs a non-digit, non-dot character right after the numbers, then captures the
            // trailing digits, at most six, before an optional ")". Example: "1.6.0 N5" gives 5,
            // "1.6.0 (Relay 2)" gives 2, and plain "1.6.0" gives null.
            var match = Regex.Match(text, @"^[vV]?\d+(?:\.\d+)*[^\d.].*?(\d{1,6})\)?\s*$");
            int value;
            return match.Success && int.TryParse(match.Groups[1].Value, out value) ? value : null;
        }

        public bool Known { get { return Numbers.Length > 0; } }

        public int CompareTo(GameVersion other)
        {
            if (other == null) return 1;
            // Missing components count as 0, so 1.6 and 1.6.0 compare equal.
            for (var i = 0; i < Math.Max(Numbers.Length, other.Numbers.Length); i++)
            {
                var a = i < Numbers.Length ? Numbers[i] : 0;
                var b = i < other.Numbers.Length ? other.Numbers[i] : 0;
                if (a != b) return a < b ? -1 : 1;
            }
            // The revision only breaks ties when both sides have one; otherwise equal numbers mean
            // equal versions.
            return Revision.HasValue && other.Revision.HasValue ? Revision.Value.CompareTo(other.Revision.Value) : 0;
        }

        public string Display
        {
            get
            {
                // Unknown versions show the raw text, or "desconocida" when it is empty.
                if (!Known) return Text.Length > 0 ? Text : "desconocida";
                var visible = string.Join(".", Numbers);
                // The revision is hidden when the numbers already end with it. Example: 1.6.5 with
                // revision 5 shows "1.6.5", and with revision 2 shows "1.6.5 (revisión 2)". Any
                // other text in the original string is not shown.
                return !Revision.HasValue || visible.EndsWith("." + Revision.Value)
                    ? visible : visible + " (revisión " + Revision.Value + ")";
            }
        }

        public override string ToString() { return Display; }
    }

    /// <summary>Una de las compilaciones publicadas para descargar.</summary>
    public sealed class GameDownload
    {
        public string Platform { get; set; } = "";
        public string Label { get; set; } = "";
        public string Filename { get; set; } = "";
        public string Url { get; set; } = "";
        public long Bytes { get; set; }
        public string Sha256 { get; set; } = "";
        public string Version { get; set; } = "";
        public int? VersionCode { get; set; }
        public string BuildType { get; set; }

        public bool IsWindows { get { return Platform.StartsWith("windows", StringComparison.OrdinalIgnoreCase); } }
        public bool Verifiable
        {
            get
            {
                // Requires a SHA-256-shaped hash, a size from 1 byte up to just under 8 GiB, a
                // file name of 1 to 120 letters, digits, dots, underscores or dashes ending in
                // .exe or .zip, and Catalog.IsTrustedUrl to accept the URL. The extension check
                // here is case-sensitive.
                return Text.IsSha256(Sha256) && Bytes > 0 && Bytes < 8L * 1024 * 1024 * 1024 &&
                    Regex.IsMatch(Filename, @"^[A-Za-z0-9._-]{1,120}\.(exe|zip)$") && Catalog.IsTrustedUrl(Url);
            }
        }
        public bool IsInstaller
        {
            // && binds tighter than ||, so it is an installer when BuildType says "installer", or
            // when the file is an .exe whose name contains "setup".
            get { return string.Equals(BuildType, "installer", StringComparison.OrdinalIgnoreCase) || Filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Filename.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
        public bool IsZip { get { return Filename.EndsWith(".zip", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Builds a new GameVersion on every read.
        /// </summary>
        public GameVersion GameVersion { get { return new GameVersion(Version, VersionCode); } }

        /// <summary>
        /// The file name falls back from "filename" to "file", and the hash is lowercased.
        /// </summary>
        public static GameDownload From(JsonNode n)
        {
            return new GameDownload
            {
                Platform = Json.Str(n, "platform") ?? "",
                Label = Json.Str(n, "label") ?? "",
                Filename = Json.Str(n, "filename") ?? Json.Str(n, "file") ?? "",
                Url = Json.Str(n, "url") ?? "",
                Bytes = Json.Long(n, "bytes") ?? 0,
                Sha256 = (Json.Str(n, "sha256") ?? "").ToLowerInvariant(),
                Version = Json.Str(n, "version") ?? "",
                VersionCode = Json.Int(n, "versionCode"),
                BuildType = Json.Str(n, "buildType")
            };
        }
    }

    /// <summary>La versión publicada de la app desktop y las anteriores (las que el servidor recuerda).</summary>
    public sealed class NativeRelease
    {
        public string Version { get; set; } = "";
        public string Executable { get; set; } = "";
        public string ExecutableSha256 { get; set; } = "";
        public string AsarSha256 { get; set; } = "";
        public List<NativeRelease> Previous { get; set; } = new List<NativeRelease>();

        public static NativeRelease From(JsonNode n)
        {
            // A null node gives null rather than an empty release.
            if (n == null) return null;
            var r = new NativeRelease
            {
                Version = Json.Str(n, "version") ?? "",
                Executable = Json.Str(n, "executable") ?? "",
                ExecutableSha256 = Json.Str(n, "executableSHA256") ?? "",
                AsarSha256 = Json.Str(n, "asarSHA256") ?? ""
            };
            // Each level keeps at most 40 previous versions, and each of them is read the same
            // way, with its own previous list.
            foreach (var item in Json.Items(n, "previousVersions").Take(40))
            {
                var v = From(item);
                if (v != null) r.Previous.Add(v);
            }
            return r;
        }
    }
}
