using System.Globalization;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Dordetix;

/// <summary>Textos para la persona y reglas chicas sobre cadenas.</summary>
public static class Text
{
    public static string Bytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        // Negative sizes show as "0 B".
        double value = Math.Max(0, bytes);
        int u = 0;
        // Stops at TB; for example 1536 gives 1.5 and "1,5 KB".
        while (value >= 1024 && u < units.Length - 1) { value /= 1024; u++; }
        // Bytes and values of 100 or more get no decimal: 150.3 MB shows as "150 MB".
        var number = u == 0 || value >= 100 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.0", CultureInfo.InvariantCulture);
        // The decimal point becomes a comma for the person reading it.
        return number.Replace('.', ',') + " " + units[u];
    }

    public static string Speed(double bytesPerSecond) => Bytes((long)Math.Max(0, bytesPerSecond)) + "/s";

    /// <summary>Lo que falta, redondeado como lo diría una persona.</summary>
    public static string Eta(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "calcular";
        if (seconds < 60) return "menos de un minuto";
        // Minutes round up: 61 s gives "2 min".
        if (seconds < 3600) return Math.Ceiling(seconds / 60) + " min";
        var hours = (int)(seconds / 3600);
        // For example 3601 s gives "1 h 1 min" and 7200 s gives "2 h".
        var minutes = (int)Math.Ceiling((seconds - hours * 3600) / 60);
        return minutes > 0 ? hours + " h " + minutes + " min" : hours + " h";
    }

    /// <summary>"1.6.0 N5" da [1, 6, 0]; admite una v delante; null si no empieza con un número.</summary>
    public static int[]? ParseVersion(string? text)
    {
        var m = Regex.Match(text ?? "", @"^\s*[vV]?(\d+(?:\.\d+)*)");
        if (!m.Success) return null;
        var parts = m.Groups[1].Value.Split('.');
        var numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
        return numbers;
    }

    /// <summary>-1, 0 o 1; las partes que faltan cuentan como cero.</summary>
    public static int CompareVersions(string? a, string? b)
    {
        // Text that does not parse compares as all zeros, so "abc" equals "0".
        var x = ParseVersion(a) ?? Array.Empty<int>();
        var y = ParseVersion(b) ?? Array.Empty<int>();
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            // "1.6" equals "1.6.0", and "1.10" is greater than "1.9", because parts compare as
            // numbers.
            if (p != q) return p < q ? -1 : 1;
        }
        return 0;
    }

    public static bool IsSha256(string? text) => text != null && Regex.IsMatch(text, "^[0-9a-fA-F]{64}$");

    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>
    /// Null hashes like the empty string.
    /// </summary>
    public static string Sha256Hex(string text) => Hex(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text ?? "")));

    /// <summary>32 caracteres base64url: 24 bytes al azar.</summary>
    public static string RandomSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Matches what RandomSecret makes: 24 bytes are 32 base64url characters with no padding.
    /// </summary>
    public static bool IsSecret(string? text) => text != null && Regex.IsMatch(text, "^[A-Za-z0-9_-]{32}$");

    public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    /// <summary>"Ana María" da "AM"; un nombre vacío, "?".</summary>
    public static string Initials(string? name)
    {
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        if (words.Count == 0) return "?";
        var first = char.ToUpperInvariant(words[0][0]).ToString();
        return words.Count > 1 ? first + char.ToUpperInvariant(words[^1][0]) : first;
    }
}
